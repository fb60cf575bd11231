using System.Globalization;
using System.Resources;

namespace SelveLix.Core.Resources;

/// <summary>The Core's texts in Strings.resx; AppLanguage.Apply sets Culture.</summary>
public static class Strings
{
    public static ResourceManager ResourceManager { get; } =
        new("SelveLix.Core.Resources.Strings", typeof(Strings).Assembly);

    /// <summary>Null reads the current thread's UI culture.</summary>
    public static CultureInfo? Culture { get; set; }
}
