namespace SelveLix.Core;

/// <summary>Font families for Chinese, Japanese and Korean text, in the order a language prefers them.</summary>
public static class FontFallbacks
{
    private static readonly string[] Japanese = ["Noto Sans CJK JP", "Source Han Sans JP", "Noto Sans JP", "IPAGothic", "TakaoGothic"];
    private static readonly string[] Korean = ["Noto Sans CJK KR", "Source Han Sans KR", "Noto Sans KR", "NanumGothic", "UnDotum"];
    private static readonly string[] Simplified = ["Noto Sans CJK SC", "Source Han Sans SC", "Noto Sans SC", "WenQuanYi Micro Hei", "WenQuanYi Zen Hei"];
    private static readonly string[] Traditional = ["Noto Sans CJK TC", "Source Han Sans TC", "Noto Sans TC", "AR PL UMing TW"];

    /// <summary>
    /// The language's own script first, then the others, so every CJK character still finds a
    /// font. "ja-JP" leads with Japanese; "zh-TW", "zh-HK" and "zh-Hant" with Traditional Chinese.
    /// </summary>
    public static IReadOnlyList<string> Cjk(string languageName)
    {
        string name = languageName.ToLowerInvariant();
        string[][] order =
            name == "ja" || name.StartsWith("ja-", StringComparison.Ordinal) ? [Japanese, Traditional, Simplified, Korean]
            : name == "ko" || name.StartsWith("ko-", StringComparison.Ordinal) ? [Korean, Japanese, Traditional, Simplified]
            : name.StartsWith("zh-hant", StringComparison.Ordinal) || name is "zh-tw" or "zh-hk" or "zh-mo" ? [Traditional, Simplified, Japanese, Korean]
            : [Simplified, Traditional, Japanese, Korean];
        return [.. order.SelectMany(families => families), "Droid Sans Fallback"];
    }
}
