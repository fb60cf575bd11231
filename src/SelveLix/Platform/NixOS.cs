using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using SelveLix.Foundation;

namespace SelveLix.Platform
{
    /// <summary>
    /// NixOS keeps shared libraries out of the usual folders, so WebKitGTK, X11 and the other
    /// native libraries are found only through the library path.
    /// </summary>
    public static class NixOS
    {
        const string Marker = "SELVELIX_NIX_LIBRARY_PATH";

        /// <summary>
        /// On NixOS, starts this program again with the system and user profiles' lib folders on
        /// LD_LIBRARY_PATH and exits with its exit code. Elsewhere, or once restarted, it does nothing.
        /// </summary>
        public static void EnsureLibraryPath(string[] args)
        {
            if (!File.Exists("/etc/NIXOS") || Environment.GetEnvironmentVariable(Marker) == "1") return;
            var folders = new[]
            {
                "/run/current-system/sw/lib",
                Path.Combine(AppInfo.Home, ".nix-profile", "lib"),
                "/etc/profiles/per-user/" + Environment.UserName + "/lib",
            }.Where(Directory.Exists);
            var current = Environment.GetEnvironmentVariable("LD_LIBRARY_PATH") ?? "";
            var info = new ProcessStartInfo(AppInfo.ExecutablePath) { UseShellExecute = false };
            foreach (var argument in args) info.ArgumentList.Add(argument);
            info.Environment["LD_LIBRARY_PATH"] = string.Join(':', folders.Concat(current.Split(':', StringSplitOptions.RemoveEmptyEntries)).Distinct());
            info.Environment[Marker] = "1";
            using var process = Process.Start(info);
            process.WaitForExit();
            Environment.Exit(process.ExitCode);
        }
    }
}
