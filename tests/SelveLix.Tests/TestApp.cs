using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(SelveLix.Tests.TestApp))]

namespace SelveLix.Tests;

/// <summary>[AvaloniaFact] tests run in the program's own App on the headless platform.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
