/*
 * Stores per-board tweak data as six face offsets in mm plus a removal flag. IsEmpty treats every
 * offset within 1e-6 of zero as no tweak, and Describe joins the non-zero offsets into a short
 * diagnostic string.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zennevio.Core;

/// <summary>单板 tweak 数据:六向偏移与删除标记。
///
/// 六向偏移数组按 Face 枚举索引:Offsets[(int)face]。
/// Removed=true 表达"这块板直接消失"。
/// </summary>
public sealed class BoardTweak
{
    /// <summary>板件名。</summary>
    public string Name { get; set; } = j.fh.auy();

    /// <summary>六向偏移 mm,索引用 (int)Face。默认全 0。</summary>
    public double[] Offsets { get; set; } = new double[6];

    /// <summary>是否被删除。</summary>
    public bool Removed { get; set; }

    /// <summary>是否实质为「无微调」。</summary>
    public bool IsEmpty => !Removed && Offsets.All(v => Math.Abs(v) <= 1e-6);

    /// <summary>诊断用,把六向非零偏移写成短串。</summary>
    public string Describe()
    {
        // A removed board is described by the removal marker alone, and its offsets are ignored.
        if (Removed) return j.fh.auz();
        var parts = new List<string>();
        // The bound also checks Offsets.Length because the setter accepts an array of any size;
        // entries past six are skipped.
        for (var i = 0; i < 6 && i < Offsets.Length; i++)
        {
            // The 1e-6 tolerance matches IsEmpty, so an offset that IsEmpty ignores never appears
            // here either.
            if (Math.Abs(Offsets[i]) > 1e-6)
                parts.Add($"{FaceInfo.Name((Face)i)}{j.fh.ava()}{Offsets[i].ToString(j.fh.avb())}");
        }
        return string.Join(j.fh.avc(), parts);
    }
}
