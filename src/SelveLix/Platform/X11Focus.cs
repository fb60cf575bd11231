/*
 * Talks to the X server directly through libxcb. Move finds the page by a breadth-first walk of
 * the window tree under the top-level, using the server's resource id mask to tell which windows
 * belong to another client. It changes focus only when the current focus already lies inside that
 * tree. One connection is kept and reused, and a missing library or a failed connect marks the
 * helper unavailable for the rest of the process.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Platform;

namespace SelveLix.Platform
{
    // Moves the X11 input focus between the top-level window and the embedded
    // page window that another client owns below it.
    internal static partial class X11Focus
    {
        const string Xcb = "libxcb.so.1";
        /// <summary>
        /// Revert mode sent with each focus change: if the target becomes unviewable, the server
        /// moves focus to its parent.
        /// </summary>
        const byte RevertToParent = 2;

        struct Cookie { public uint Sequence; }

        [LibraryImport(Xcb, StringMarshalling = StringMarshalling.Utf8)] private static partial IntPtr xcb_connect(string display, IntPtr screen);
        [LibraryImport(Xcb)] private static partial int xcb_connection_has_error(IntPtr connection);
        [LibraryImport(Xcb)] private static partial void xcb_disconnect(IntPtr connection);
        [LibraryImport(Xcb)] private static partial IntPtr xcb_get_setup(IntPtr connection);
        [LibraryImport(Xcb)] private static partial Cookie xcb_query_tree(IntPtr connection, uint window);
        [LibraryImport(Xcb)] private static partial IntPtr xcb_query_tree_reply(IntPtr connection, Cookie cookie, out IntPtr error);
        [LibraryImport(Xcb)] private static partial IntPtr xcb_query_tree_children(IntPtr reply);
        [LibraryImport(Xcb)] private static partial int xcb_query_tree_children_length(IntPtr reply);
        [LibraryImport(Xcb)] private static partial Cookie xcb_get_geometry(IntPtr connection, uint drawable);
        [LibraryImport(Xcb)] private static partial IntPtr xcb_get_geometry_reply(IntPtr connection, Cookie cookie, out IntPtr error);
        [LibraryImport(Xcb)] private static partial Cookie xcb_get_input_focus(IntPtr connection);
        [LibraryImport(Xcb)] private static partial IntPtr xcb_get_input_focus_reply(IntPtr connection, Cookie cookie, out IntPtr error);
        [LibraryImport(Xcb)] private static partial Cookie xcb_set_input_focus_checked(IntPtr connection, byte revertTo, uint focus, uint time);
        [LibraryImport(Xcb)] private static partial IntPtr xcb_request_check(IntPtr connection, Cookie cookie);

        static IntPtr s_connection;
        static uint s_idMask;
        /// <summary>
        /// Once set it stays set, and every later Move returns at once.
        /// </summary>
        static bool s_unavailable;

        public static bool Unavailable => s_unavailable;

        /// <summary>
        /// ToPageFromWindow acts only when focus is on the top-level itself, while ToPage and
        /// ToWindow act whenever focus is anywhere inside the window's tree.
        /// </summary>
        public static void ToPage(Window window) => Move(window, toPage: true, onlyFromWindow: false);
        public static void ToPageFromWindow(Window window) => Move(window, toPage: true, onlyFromWindow: true);
        public static void ToWindow(Window window) => Move(window, toPage: false, onlyFromWindow: false);

        static void Move(Window window, bool toPage, bool onlyFromWindow)
        {
            if (s_unavailable || !window.IsVisible)
                return;
            // Only windows backed by an X window ID qualify; on other backends nothing happens.
            if (window.TryGetPlatformHandle() is not { HandleDescriptor: "XID" } handle)
                return;

            try
            {
                IntPtr connection = Connection();
                if (connection == IntPtr.Zero)
                    return;

                uint toplevel = (uint)handle.Handle;
                uint focus = Focus(connection);
                if (onlyFromWindow && focus != toplevel)
                    return;

                // Seeded with the top-level so the search never revisits it and so focus on the
                // top-level counts as inside.
                var inside = new System.Collections.Generic.HashSet<uint> { toplevel };
                uint page = FindPage(toplevel, s_idMask, w => Children(connection, w),
                    w => Size(connection, w), inside);
                if (page == 0) return;

                uint target = toPage ? page : toplevel;
                // Leave focus alone unless it is definitely ours.  Otherwise
                // dismissing the app from another window could steal keyboard
                // input after that other window has received a close/key event.
                if (focus == target || !inside.Contains(focus))
                    return;

                // The checked request together with xcb_request_check waits for the server's
                // answer; an error reply is freed and otherwise ignored. Time 0 is the protocol's
                // CurrentTime.
                IntPtr error = xcb_request_check(
                    connection, xcb_set_input_focus_checked(connection, RevertToParent, target, 0));
                if (error != IntPtr.Zero) Free(error);
            }
            catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
            {
                // Only library loading and binding failures are caught here, and they disable the
                // helper permanently.
                s_unavailable = true;
            }
        }

        // Breadth-first search below the top-level for the first window larger
        // than one pixel that belongs to another client.  Every visited window
        // is collected in inside.
        internal static uint FindPage(uint toplevel, uint idMask,
                                      Func<uint, IReadOnlyList<uint>> children,
                                      Func<uint, (int Width, int Height)> size,
                                      ISet<uint> inside)
        {
            // Example with mask 0x001FFFFF: top-level 0x04400007 and child 0x04400012 share the
            // bits outside the mask (0x04400000) and count as the same client, while 0x06000003
            // yields 0x06000000 and counts as another client's.
            uint page = 0;
            var pending = new Queue<uint>();
            pending.Enqueue(toplevel);
            // Stops once 1024 windows, the top-level included, have been collected, which bounds
            // the work on very large trees.
            while (pending.Count > 0 && inside.Count < 1024)
            {
                // The walk goes on after the page is found, so every reachable window ends up in
                // inside for Move's focus check.
                foreach (uint child in children(pending.Dequeue()))
                {
                    if (!inside.Add(child))
                        continue; // guards against a broken tree cycling forever

                    pending.Enqueue(child);
                    if (page == 0 && (child & ~idMask) != (toplevel & ~idMask))
                    {
                        var (width, height) = size(child);
                        // A window of width or height 1 or less is skipped, and the search keeps
                        // looking for a later one.
                        if (width > 1 && height > 1)
                            page = child;
                    }
                }
            }
            return page;
        }

        // Opens one XCB connection and reuses it until it reports an error.
        static IntPtr Connection()
        {
            if (s_connection != IntPtr.Zero)
            {
                if (xcb_connection_has_error(s_connection) == 0) return s_connection;
                xcb_disconnect(s_connection);
                s_connection = IntPtr.Zero;
            }
            IntPtr connection = xcb_connect(null, IntPtr.Zero);
            if (connection == IntPtr.Zero)
            {
                // A failed connect disables the helper for good instead of being retried on each
                // call.
                s_unavailable = true;
                return IntPtr.Zero;
            }
            if (xcb_connection_has_error(connection) != 0)
            {
                xcb_disconnect(connection);
                s_unavailable = true;
                return IntPtr.Zero;
            }

            IntPtr setup = xcb_get_setup(connection);
            s_idMask = (uint)Marshal.ReadInt32(setup, 16); // resource id-mask
            return s_connection = connection;
        }

        static IReadOnlyList<uint> Children(IntPtr connection, uint window)
        {
            Cookie cookie = xcb_query_tree(connection, window);
            IntPtr reply = xcb_query_tree_reply(connection, cookie, out IntPtr error);
            if (error != IntPtr.Zero) Free(error);
            if (reply == IntPtr.Zero) return Array.Empty<uint>();
            try
            {
                int count = xcb_query_tree_children_length(reply);
                IntPtr children = xcb_query_tree_children(reply);
                // A negative length is clamped to zero; each child is a 32-bit window ID read from
                // the reply's child array.
                var result = new uint[Math.Max(0, count)];
                for (int i = 0; i < result.Length; i++)
                    result[i] = (uint)Marshal.ReadInt32(children, i * 4);
                return result;
            }
            finally { Free(reply); }
        }

        static (int Width, int Height) Size(IntPtr connection, uint window)
        {
            Cookie cookie = xcb_get_geometry(connection, window);
            IntPtr reply = xcb_get_geometry_reply(connection, cookie, out IntPtr error);
            if (error != IntPtr.Zero) Free(error);
            if (reply == IntPtr.Zero)
                return (0, 0);
            try
            {
                // Width and height are unsigned 16-bit fields, so the masking turns the signed
                // reads into 0 to 65535.
                return (Marshal.ReadInt16(reply, 16) & 0xFFFF, Marshal.ReadInt16(reply, 18) & 0xFFFF);
            }
            finally { Free(reply); }
        }

        static uint Focus(IntPtr connection)
        {
            Cookie cookie = xcb_get_input_focus(connection);
            IntPtr reply = xcb_get_input_focus_reply(connection, cookie, out IntPtr error);
            if (error != IntPtr.Zero) Free(error);
            // Zero stands for a failed focus query; Move then sees it outside the tree and leaves
            // focus alone.
            if (reply == IntPtr.Zero) return 0;
            try { return (uint)Marshal.ReadInt32(reply, 8); }
            finally { Free(reply); }
        }

        /// <summary>
        /// XCB replies and errors come from the C allocator, so they are released with free through
        /// NativeMemory.
        /// </summary>
        static unsafe void Free(IntPtr pointer) => NativeMemory.Free((void*)pointer);
    }
}
