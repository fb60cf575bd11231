using System;
using System.ComponentModel;
using System.Diagnostics;

namespace SelveLix.Platform
{
    /// <summary>Hands web addresses, mailto: links and paths to the desktop's opener.</summary>
    public static class FileManager
    {
        /// <summary>
        /// Starts xdg-open with the target as its only argument, without a shell, and does not wait
        /// for it.
        /// </summary>
        public static void Open(string target)
        {
            try
            {
                var info = new ProcessStartInfo("xdg-open") { UseShellExecute = false };
                info.ArgumentList.Add(target);
                Process.Start(info)?.Dispose();
            }
            catch (Win32Exception e)
            {
                App.Log(e);
            }
        }
    }
}
