/*
 * Holds fixed cabinet texts. Each constant's value is its own name; for example, 片门前缀 is the text
 * "片门前缀".
 */
namespace Zennevio.Core;

/// <summary>柜体用到的固定文字。</summary>
public static class 厨
{
    public const string 片层板前缀 = nameof(片层板前缀);
    public const string 片门前缀 = nameof(片门前缀);
    public const string 片门脚前缀 = nameof(片门脚前缀);
    public const string 片额外前缀 = nameof(片额外前缀);
    public const string 金柜模板 = nameof(金柜模板);
    public const string 新橱柜 = nameof(新橱柜);
    public const string 厚_门 = nameof(厚_门);
    public const string 厚_后板 = nameof(厚_后板);
}
