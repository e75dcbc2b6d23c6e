using Avalonia;
using Avalonia.Headless;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(DalvaVia.Tests.TestApp))]
// The tests share the launcher's GameClient folder and its launcher-config.json, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DalvaVia.Tests;

public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
