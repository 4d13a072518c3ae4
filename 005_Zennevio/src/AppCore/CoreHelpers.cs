/*
 * Stateless static wrappers over .NET file, math, enum, hex and cryptography calls, so no call
 * order matters. Their behaviour comes from the wrapped calls: both clamps throw ArgumentException
 * when min exceeds max, and hex output is lowered, so bytes 0xAB, 0x01 give "ab01".
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace AppCore;

/// <summary>零散的通用小工具：文件移动、数值夹取、枚举取值、十六进制、随机字节、SHA-256。</summary>
internal static class CoreHelpers
{
    /// <summary>移动文件，目标已存在则覆盖。</summary>
    public static void MoveFile(string source, string destination) =>
        File.Move(source, destination, true);

    /// <summary>把整数夹在 [min, max] 之间。</summary>
    public static int ClampInt(int value, int min, int max) =>
        Math.Clamp(value, min, max);

    /// <summary>把浮点数夹在 [min, max] 之间。</summary>
    public static double ClampDouble(double value, double min, double max) =>
        Math.Clamp(value, min, max);

    /// <summary>既不是 NaN 也不是无穷。</summary>
    public static bool IsFinite(double value) =>
        !double.IsNaN(value) && !double.IsInfinity(value);

    /// <summary>枚举的全部取值。</summary>
    public static T[] GetEnumValues<T>() where T : struct, Enum =>
        Enum.GetValues<T>();

    /// <summary>小写十六进制串。</summary>
    public static string ToHexString(byte[] bytes) =>
        Convert.ToHexString(bytes).ToLowerInvariant();

    /// <summary>取 <paramref name="count"/> 个密码学安全的随机字节。</summary>
    public static byte[] CreateRandomBytes(int count)
    {
        // A negative count makes this allocation throw OverflowException. A count of zero gives an
        // empty array, which Fill leaves as it is.
        var bytes = new byte[count];
        // Fill overwrites the whole array in place, so none of the zeroed allocation is returned.
        RandomNumberGenerator.Fill(bytes);
        return bytes;
    }

    /// <summary>字节数组的 SHA-256。</summary>
    public static byte[] ComputeSha256(byte[] data) =>
        SHA256.HashData(data);

    /// <summary>流的 SHA-256。</summary>
    public static byte[] ComputeSha256Stream(Stream stream) =>
        SHA256.HashData(stream);
}
