/*
 * Offers several entry points that all copy a value by a JSON round trip through
 * Framework.JsonSerializer.Clone. They behave identically, including returning null for null.
 */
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

/// <summary>
/// Its nested class ed offers akw, the same JSON round-trip copy as the classes above.
/// </summary>
public static class n
{
    public static class ed
    {
        /// <summary>深拷贝（见 Framework.JsonSerializer.Clone）。</summary>
        public static T akw<T>(T value) => Framework.JsonSerializer.Clone(value);
    }
}
