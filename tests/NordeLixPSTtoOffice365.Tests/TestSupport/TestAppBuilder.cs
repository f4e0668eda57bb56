using Avalonia;
using Avalonia.Headless;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(NordeLixPSTtoOffice365.Tests.TestSupport.TestAppBuilder))]
// One App for all tests: App.OnFrameworkInitializationCompleted edits process-wide binding plugins, so it must run once.
[assembly: Avalonia.Headless.AvaloniaTestIsolation(Avalonia.Headless.AvaloniaTestIsolationLevel.PerAssembly)]

namespace NordeLixPSTtoOffice365.Tests.TestSupport;

/// <summary>The program's App (its resources, converters, theme) on Avalonia's headless platform, for [AvaloniaFact] tests.</summary>
public class TestAppBuilder
{
    // LocalApplicationData is XDG_DATA_HOME (test.runsettings); .NET gives "" for it until the folder exists.
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void CreateDataHome() => Directory.CreateDirectory(Environment.GetEnvironmentVariable("XDG_DATA_HOME") ?? Path.GetTempPath());

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<GarbeRen.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
