using System;
using System.Runtime.InteropServices;
using Avalonia.Platform;

namespace SelveLix.Platform
{
    /// <summary>Tells when WebKitGTK's web process, which draws the page, has died.</summary>
    internal static partial class WebProcess
    {
        [LibraryImport("libgobject-2.0.so.0", StringMarshalling = StringMarshalling.Utf8)]
        private static partial nuint g_signal_connect_data(IntPtr instance, string signal, IntPtr handler,
            IntPtr data, IntPtr destroy, int flags);

        /// <summary>
        /// Joins the WebKitWebView's "web-process-terminated" signal. The action runs on GTK's
        /// thread. Other adapters have no such signal and are left alone.
        /// </summary>
        public static unsafe void OnTerminated(IPlatformHandle adapter, Action terminated)
        {
            if (adapter is not IGtkWebViewPlatformHandle { WebKitWebView: var view } || view == IntPtr.Zero) return;
            // The handle lives as long as the process: the signal may fire at any time.
            var data = GCHandle.ToIntPtr(GCHandle.Alloc(terminated));
            g_signal_connect_data(view, "web-process-terminated",
                (IntPtr)(delegate* unmanaged<IntPtr, int, IntPtr, void>)&Terminated, data, IntPtr.Zero, 0);
        }

        [UnmanagedCallersOnly]
        private static void Terminated(IntPtr view, int reason, IntPtr data) =>
            ((Action)GCHandle.FromIntPtr(data).Target)!();
    }
}
