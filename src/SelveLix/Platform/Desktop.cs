using System;
using SelveLix.Core.Deck;

namespace SelveLix.Platform
{
    /// <summary>What the desktop session is and which programs it offers.</summary>
    public static class Desktop
    {
        public static bool IsWayland =>
            !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WAYLAND_DISPLAY")) ||
            string.Equals(Environment.GetEnvironmentVariable("XDG_SESSION_TYPE"), "wayland", StringComparison.OrdinalIgnoreCase);

        /// <summary>The first executable of that name on the search path the panes get, or null.</summary>
        public static string FindProgram(string name) => ShellEnvironment.Find(name);
    }
}
