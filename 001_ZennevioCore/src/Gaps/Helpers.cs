namespace Zennevio.Core;

/// <summary>深拷贝（见 Framework.JsonSerializer.Clone）。</summary>
public static class Cloner
{
    public static T DeepClone<T>(T value) => Framework.JsonSerializer.Clone(value);
}

/// <summary>深拷贝（见 Framework.JsonSerializer.Clone）。</summary>
public static class Serializer
{
    public static T DeepClone<T>(T value) => Framework.JsonSerializer.Clone(value);
}

/// <summary>按序列化复制（见 Framework.JsonSerializer.Clone）。</summary>
public static class CloneSerializer
{
    public static T Clone<T>(T value) => Framework.JsonSerializer.Clone(value);
}

/// <summary>按 JSON 往返复制（见 Framework.JsonSerializer.Clone）。</summary>
public static class ZennevioJson
{
    public static T Copy<T>(T value) => Framework.JsonSerializer.Clone(value);
}

public static class n
{
    public static class ed
    {
        /// <summary>深拷贝（见 Framework.JsonSerializer.Clone）。</summary>
        public static T akw<T>(T value) => Framework.JsonSerializer.Clone(value);
    }
}

/// <summary>新的唯一 id。</summary>
public static class Gid
{
    public static string New() => Guid.NewGuid().ToString("N");
}

public static class Math2
{
    public static int Clamp(int v, int min, int max) => Math.Clamp(v, min, max);
}

public static class Axes
{
    /// <summary>枚举的全部取值（X、Y、Z）。</summary>
    public static T[] All<T>() where T : struct, Enum => Enum.GetValues<T>();
}

public static class ShellBuilder
{
    /// <summary>整柜门板 id 前缀，同 <see cref="CabinetIds.Door"/>。</summary>
    public const string DoorIdPrefix = 厨.片门前缀;
}
