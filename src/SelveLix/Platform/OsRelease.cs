using SelveLix.Core.Updates;

namespace SelveLix.Platform
{
    /// <summary>The distribution named in /etc/os-release.</summary>
    public static class OsRelease
    {
        /// <summary>
        /// PRETTY_NAME, else NAME and VERSION_ID, else "Linux". /usr/lib/os-release stands in when
        /// /etc has none.
        /// </summary>
        public static string Describe()
        {
            var values = SystemPackage.ReadOsRelease();
            if (values.GetValueOrDefault("PRETTY_NAME") is { Length: > 0 } pretty) return pretty;
            var name = values.GetValueOrDefault("NAME") is { Length: > 0 } n ? n : "Linux";
            return values.GetValueOrDefault("VERSION_ID") is { Length: > 0 } version ? name + " " + version : name;
        }
    }
}
