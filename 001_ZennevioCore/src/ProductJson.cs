/*
 * Converts documents to and from compact JSON. Reading rejects a null result and any schema
 * outside 1–2, and upgrades schema 1 to 2. It replaces null lists with empty ones so later code
 * can iterate them. It builds a space tree from cabinet parameters when the file has cabinet data
 * but no tree.
 */
namespace Zennevio.Core;

using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;

public static class ProductJson
{
    // 紧凑输出，不缩进。
    private static readonly JsonSerializerOptions s_minify = new() { WriteIndented = false };

    public static string Write(Product p) => JsonSerializer.Serialize(p, s_minify);
    /// <summary>
    /// JSON → Product：校验格式版本，把旧版本升级到当前版本，补齐缺失的集合，
    /// 必要时由柜体参数补建空间树。
    /// </summary>
    public static Product Read(string json)
    {
        // A JSON literal null deserializes to null and is turned into InvalidDataException;
        // malformed text throws the library's JsonException instead.
        var p = JsonSerializer.Deserialize<Product>(json, s_minify) ?? throw new InvalidDataException("JSON 为空");
        if (p.Schema < 1 || p.Schema > 2)
            throw new InvalidDataException($"不支持的格式版本 {p.Schema}");
        // Upgrading from version 1 only changes the number; no field is transformed.
        if (p.Schema == 1) p.Schema = 2;
        // 线上文件可能缺字段或为 null（JSON 没有 required 检查）。Normalize / 序列化两端都拿 p.Boards 当非空。
        p.Boards ??= new List<Board>();
        // Cabinet, Dims and SpaceTree get no default here and may stay null.
        p.Views ??= new List<ViewPlacement>();
        p.Holes ??= new List<Hole>();
        p.Grooves ??= new List<Groove>();
        p.Fittings ??= new List<Fitting>();
        p.Warnings ??= new List<string>();

        // ── SpaceTree 补建。老项目文档无 SpaceTree 字段 → (CabinetSpec→树) ──
        if (p.SpaceTree == null && p.Cabinet != null)
            p.SpaceTree = SpaceTreeBuilder.Build(p);

        return p;
    }
}
