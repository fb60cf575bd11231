using System;
using System.Collections.Generic;
using System.IO;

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
            var values = Read();
            if (values.GetValueOrDefault("PRETTY_NAME") is { Length: > 0 } pretty) return pretty;
            var name = values.GetValueOrDefault("NAME") is { Length: > 0 } n ? n : "Linux";
            return values.GetValueOrDefault("VERSION_ID") is { Length: > 0 } version ? name + " " + version : name;
        }

        internal static Dictionary<string, string> Read()
        {
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var path in new[] { "/etc/os-release", "/usr/lib/os-release" })
            {
                try
                {
                    foreach (var line in File.ReadAllLines(path))
                    {
                        int equals = line.IndexOf('=');
                        if (equals <= 0 || line.StartsWith('#')) continue;
                        values[line[..equals].Trim()] = line[(equals + 1)..].Trim().Trim('"', '\'');
                    }
                    return values;
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            }
            return values;
        }
    }
}
