/*
 * Thin static wrappers over .NET calls for overwriting file moves, clamping, finiteness checks,
 * enum listing, lowercase hex, cryptographic random bytes and SHA-256 hashing.
 */
namespace App.Cabinet.Ui;

internal static class Utility {
    /// <summary>
    /// Replaces any existing file at s2 rather than throwing.
    /// </summary>
    public static void MoveFile(string s1, string s2) {
        File.Move(s1, s2, overwrite: true);
    }

    public static int ClampInt(int value, int min, int max)
        => Math.Clamp(value, min, max);

    public static double ClampDouble(double value, double min, double max)
        => Math.Clamp(value, min, max);

    public static bool IsFinite(double value) {
        return !(double.IsNaN(value) || double.IsInfinity(value));
    }

    public static TEnum[] GetEnumValues<TEnum>() where TEnum : struct, Enum => Enum.GetValues<TEnum>();

    /// <summary>
    /// Two lowercase characters per byte, e.g. {0xAB, 0x01} gives "ab01".
    /// </summary>
    public static string ToHex(byte[] tp) => Convert.ToHexString(tp).ToLowerInvariant();

    public static byte[] RandomBytes(int length) {
        var tp = new byte[length];
        System.Security.Cryptography.RandomNumberGenerator.Fill(tp);
        return tp;
    }
    public static byte[] Sha256(byte[] tp) => System.Security.Cryptography.SHA256.HashData(tp);

    /// <summary>
    /// Reads from the stream's current position to its end.
    /// </summary>
    public static byte[] Sha256Stream(Stream s) => System.Security.Cryptography.SHA256.HashData(s);
}
