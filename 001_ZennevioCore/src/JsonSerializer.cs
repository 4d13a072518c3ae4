/*
 * Deep-copies objects by serializing them to UTF-8 JSON and reading the result back with the same
 * options.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Json = System.Text.Json.JsonSerializer;

namespace Zennevio.Core.Framework;

/// <summary>深拷贝：按 JSON 往返复制（只带过 JSON 会写出的属性）。</summary>
public static class JsonSerializer
{
    // 尺寸里的 NaN/∞ 也要能拷贝过去，由 Validate 报错，而不是在拷贝时抛出。
    static readonly JsonSerializerOptions s_options = new()
    {
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
    };

    /// <summary>
    /// Null is returned at once without serializing, and one options object serves both directions.
    /// </summary>
    public static T Clone<T>(T value) =>
        value is null ? value : Json.Deserialize<T>(Json.SerializeToUtf8Bytes(value, s_options), s_options)!;
}
