using Avalonia;
using Avalonia.Headless;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(NordeLixPSTtoOffice365.Tests.TestSupport.TestAppBuilder))]
// One App for all tests: App.OnFrameworkInitializationCompleted edits process-wide binding plugins, so it must run once.
[assembly: Avalonia.Headless.AvaloniaTestIsolation(Avalonia.Headless.AvaloniaTestIsolationLevel.PerAssembly)]

namespace NordeLixPSTtoOffice365.Tests.TestSupport;

/// <summary>The program's App (its resources, converters, theme) on Avalonia's headless platform, for [AvaloniaFact] tests.</summary>
public class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<GarbeRen.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
