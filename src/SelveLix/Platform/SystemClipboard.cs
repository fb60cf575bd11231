/*
 * Reads and writes plain text on the system clipboard through a hidden host window, falling back
 * to raw platform text types when no standard text format is offered. Written text can carry a
 * hint asking clipboard managers to keep it out of history, and RestoreAsync puts earlier text
 * back, piping it to wl-copy on Wayland and using the normal clipboard otherwise. Failures are
 * logged or returned as null or false instead of being thrown.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using SelveLix.Foundation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;

namespace SelveLix.Platform
{
    public static class SystemClipboard
    {
        static readonly DataFormat<byte[]> PasswordHint =
            DataFormat.CreateBytesPlatformFormat("x-kde-passwordManagerHint");
        /// <summary>
        /// Bytes stored under the password-manager hint format.
        /// </summary>
        static readonly byte[] Secret = "secret"u8.ToArray();

        /// <summary>
        /// Tried in this order, so the UTF-8 MIME type wins over the older X11 type names.
        /// </summary>
        static readonly string[] TextTypes =
            ["text/plain;charset=utf-8", "text/plain", "UTF8_STRING", "STRING", "TEXT"];

        static Window s_host;

        /// <summary>
        /// Created on first access and never shown; it exists only to reach a clipboard.
        /// </summary>
        static IClipboard Clipboard =>
            (s_host ??= new Window { ShowInTaskbar = false }).Clipboard;

        public static async Task<string> GetTextAsync()
        {
            if (Clipboard is not { } clipboard) return null;

            try
            {
                var available = await clipboard.GetDataFormatsAsync();
                // Avalonia 12 offers the system's text types as its one Text format.
                if (available.Contains(DataFormat.Text)) return (await clipboard.TryGetTextAsync())?.Replace("\0", "");
                var formats = available.Select(f => f.Identifier).ToList();
                string type = null;
                // Picks the first entry of TextTypes that is on offer: with both "STRING" and
                // "UTF8_STRING" present, "UTF8_STRING" is chosen.
                foreach (string candidate in TextTypes)
                    if (formats.Contains(candidate)) { type = candidate; break; }
                if (type == null) return null;

                byte[] data = await clipboard.TryGetValueAsync(
                    DataFormat.CreateBytesPlatformFormat(type));
                // Removes NUL characters, so text that some sources end with a terminating zero
                // does not carry it along. The legacy STRING type is Latin-1.
                return data == null ? null
                    : (type == "STRING" ? System.Text.Encoding.Latin1 : System.Text.Encoding.UTF8).GetString(data).Replace("\0", "");
            }
            catch (Exception e) // another app can fail while responding
            {
                App.Log(e);
                return null;
            }
        }

        // Private: absent from Klipper history, yet still available to paste.
        public static async Task<bool> SetTextAsync(string text, bool hideFromHistory = true)
        {
            try
            {
                if (Clipboard is not { } clipboard) return false;
                var item = new DataTransferItem();
                item.SetText(text);
                if (hideFromHistory) item.Set(PasswordHint, Secret);
                var data = new DataTransfer();
                data.Add(item);
                await clipboard.SetDataAsync(data);
                return true;
            }
            catch (Exception e)
            {
                App.Log(e);
                return false;
            }
        }

        public static async Task RestoreAsync(string previous)
        {
            if (previous == null) return;
            string wlCopy = Desktop.IsWayland
                ? Desktop.FindProgram("wl-copy") : null;
            // When RunAsync feeds input it returns an empty string on success, so a non-null
            // result means the program accepted the text.
            bool done = wlCopy != null && await RunAsync(wlCopy,
                ["--type", "text/plain;charset=utf-8"], previous) != null;
            // Without wl-copy, or when it fails, the text goes through the clipboard without the
            // history hint.
            if (!done) await SetTextAsync(previous, false);
        }

        static async Task<string> RunAsync(string program, string[] arguments, string input)
        {
            try
            {
                // Input and output redirection exclude each other: feeding input leaves stdout and
                // stderr alone, otherwise both are redirected and stdout is captured.
                var info = new ProcessStartInfo(program)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = input == null,
                    RedirectStandardInput = input != null,
                    RedirectStandardError = input == null
                };
                foreach (string argument in arguments) info.ArgumentList.Add(argument);

                using var process = Process.Start(info);
                if (process == null) return null;
                string output = "";
                if (input != null)
                {
                    await process.StandardInput.WriteAsync(input);
                    process.StandardInput.Close();
                }
                else output = await process.StandardOutput.ReadToEndAsync();

                using var timeout = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(3));
                // Waits at most three seconds; a timeout throws, which the catch turns into null.
                await process.WaitForExitAsync(timeout.Token);
                // A non-zero exit code yields null even when output was read.
                return process.ExitCode == 0 ? output : null;
            }
            catch (Exception e) when (e is Win32Exception or IOException or InvalidOperationException or OperationCanceledException)
            {
                return null;
            }
        }

    }
}
