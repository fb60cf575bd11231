/*
 * Supplies the app's logo bitmaps and window icons in light and dark variants, loading each asset
 * lazily from the embedded resources on first use. The in-app logo follows the application's
 * actual theme variant, while window icons follow the system appearance reported by
 * SystemAppearance. Start hooks window opening and appearance changes once, after which qualifying
 * windows get their icon set and refreshed.
 */
using System;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using SelveLix.Platform;

namespace SelveLix.Foundation
{
    public static class AppIcons
    {
        /// <summary>
        /// Resource URI prefix that Load puts in front of each asset file name.
        /// </summary>
        const string Assets = "avares://SelveLix/Assets/";

        static readonly Lazy<Bitmap> s_light = new(() => Load("AppIcon.png"));
        static readonly Lazy<Bitmap> s_dark = new(() => Load("AppIcon-dark.png"));
        static readonly Lazy<Bitmap> s_smallLight = new(() => Load("AppIcon-small.png"));
        static readonly Lazy<Bitmap> s_smallDark = new(() => Load("AppIcon-small-dark.png"));
        /// <summary>
        /// The window icons wrap the same lazy bitmaps, so the large light or dark bitmap is
        /// decoded once and shared with For.
        /// </summary>
        static readonly Lazy<WindowIcon> s_lightIcon = new(() => new WindowIcon(s_light.Value));
        static readonly Lazy<WindowIcon> s_darkIcon = new(() => new WindowIcon(s_dark.Value));
        static bool s_started;

        public static Bitmap For(bool dark) => dark ? s_dark.Value : s_light.Value;
        public static Bitmap Small(bool dark) => dark ? s_smallDark.Value : s_smallLight.Value;

        public static Bitmap Logo =>
            For(Application.Current?.ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark);

        public static WindowIcon WindowIcon =>
            SystemAppearance.IsDark ? s_darkIcon.Value : s_lightIcon.Value;

        public static Image LogoImage(double size)
        {
            var image = new Image { Width = size, Height = size, Source = Logo };
            // One handler instance is kept so the same delegate can be removed on detach;
            // otherwise the application event would keep the image alive.
            EventHandler theme = (_, _) => image.Source = Logo;
            image.AttachedToVisualTree += (_, _) =>
            {
                // Refreshes on attach because the theme may have changed while the image was
                // detached and unsubscribed.
                image.Source = Logo;
                if (Application.Current is { } application)
                    application.ActualThemeVariantChanged += theme;
            };
            image.DetachedFromVisualTree += (_, _) =>
            {
                if (Application.Current is { } application)
                    application.ActualThemeVariantChanged -= theme;
            };
            return image;
        }

        public static void Apply(Window window)
        {
            try
            {
                window.Icon = WindowIcon;
            }
            catch (Exception e) when (e is IOException)
            {
                // Best effort only.
            }
        }

        public static void Start()
        {
            // Guards against registering the class handler and the appearance subscription twice.
            if (s_started) return;
            s_started = true;
            Window.WindowOpenedEvent.AddClassHandler<Window>((window, _) =>
            {
                // Only windows shown in the taskbar or already carrying an icon get one, so other
                // windows are left alone.
                if (window.ShowInTaskbar || window.Icon != null) Apply(window);
            });
            SystemAppearance.Changed += () =>
            {
                // Open windows can only be listed under the classic desktop lifetime; under any
                // other lifetime the refresh is skipped.
                if (Application.Current?.ApplicationLifetime is not
                    Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop) return;
                foreach (Window window in desktop.Windows)
                    if (window.ShowInTaskbar || window.Icon != null) Apply(window);
            };
        }

        static Bitmap Load(string name) =>
            new(AssetLoader.Open(new Uri(Assets + name)));
    }
}
