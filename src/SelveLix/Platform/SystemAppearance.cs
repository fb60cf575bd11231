using System;
using Avalonia;
using Avalonia.Platform;

namespace SelveLix.Platform
{
    /// <summary>The desktop's light or dark preference, from Avalonia's platform colour settings.</summary>
    public static class SystemAppearance
    {
        static Action s_changed;
        static bool s_watching;

        public static bool IsDark =>
            Application.Current?.PlatformSettings?.GetColorValues().ThemeVariant == PlatformThemeVariant.Dark;

        /// <summary>Raised on the UI thread when the desktop's colours change.</summary>
        public static event Action Changed
        {
            add
            {
                // Avalonia's event is joined once, on the first subscriber.
                if (!s_watching && Application.Current?.PlatformSettings is { } settings)
                {
                    s_watching = true;
                    settings.ColorValuesChanged += (_, _) => s_changed?.Invoke();
                }
                s_changed += value;
            }
            remove => s_changed -= value;
        }
    }
}
