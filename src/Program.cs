using System;
using Avalonia;
using DalvaVia.Services;

namespace DalvaVia;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // The log comes first, so that everything from start-up on is written to it.
        LauncherLog.Init();
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}
