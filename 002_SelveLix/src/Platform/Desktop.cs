using System;
using System.IO;
using System.Linq;

namespace SelveLix.Platform
{
    /// <summary>What the desktop session is and which programs it offers.</summary>
    public static class Desktop
    {
        public static bool IsWayland =>
            !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WAYLAND_DISPLAY")) ||
            string.Equals(Environment.GetEnvironmentVariable("XDG_SESSION_TYPE"), "wayland", StringComparison.OrdinalIgnoreCase);

        /// <summary>The first executable of that name on PATH, or null.</summary>
        public static string FindProgram(string name) =>
            (Environment.GetEnvironmentVariable("PATH") ?? "")
                .Split(':', StringSplitOptions.RemoveEmptyEntries)
                .Select(folder => Path.Combine(folder, name))
                .FirstOrDefault(path => File.Exists(path) &&
                    (File.GetUnixFileMode(path) & (UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute)) != 0);
    }
}
