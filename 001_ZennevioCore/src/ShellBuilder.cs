namespace Zennevio.Core;

public static class ShellBuilder
{
    /// <summary>整柜门板 id 前缀，同 <see cref="CabinetIds.Door"/>。</summary>
    public const string DoorIdPrefix = 厨.片门前缀;
}
