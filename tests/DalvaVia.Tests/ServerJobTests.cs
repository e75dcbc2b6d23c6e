using System.IO;
using System.Threading.Tasks;
using Avalonia.Headless.XUnit;
using DalvaVia.Services;
using DalvaVia.ViewModels;
using Xunit;

namespace DalvaVia.Tests;

/// <summary>Login, logout, the update check and the Diagnostics checks against the AuthServer stand-in.</summary>
public class ServerJobTests : IClassFixture<AuthServerStub>
{
    private readonly AuthServerStub _server;

    public ServerJobTests(AuthServerStub server) => _server = server;

    private MainViewModel NewViewModel(string launcherVersion = "1.0.0")
        => new(new LauncherConfig { AuthServerUrl = _server.Url, LauncherVersion = launcherVersion });

    [Fact]
    public async Task Server_status_reads_online()
    {
        var vm = NewViewModel();
        await vm.StartupChecks;
        Assert.Equal("Server online", vm.ServerStatusText);
    }

    [Fact]
    public async Task Login_succeeds_and_refuses_a_wrong_password_or_an_empty_field()
    {
        var vm = NewViewModel();

        vm.LoginUsername = "tester";
        await vm.LoginCommand.ExecuteAsync(null);
        Assert.Equal("Enter your username and password.", vm.LoginStatusText);

        vm.LoginPassword = "wrong";
        await vm.LoginCommand.ExecuteAsync(null);
        Assert.Equal("Wrong username or password.", vm.LoginStatusText);
        Assert.False(vm.IsLoggedIn);

        vm.LoginPassword = "secret";
        await vm.LoginCommand.ExecuteAsync(null);
        Assert.True(vm.IsLoggedIn);
        Assert.Equal("tester", vm.Username);
        Assert.Equal("", vm.LoginPassword);
        Assert.Equal("", vm.LoginStatusText);
    }

    [Fact]
    public async Task Logout_returns_to_the_login_panel()
    {
        var vm = NewViewModel();
        vm.LoginUsername = "tester";
        vm.LoginPassword = "secret";
        await vm.LoginCommand.ExecuteAsync(null);

        vm.LogoutCommand.Execute(null);

        Assert.False(vm.IsLoggedIn);
        Assert.Equal("", vm.LoginPassword);
    }

    [Fact]
    public async Task Launcher_is_outdated_only_when_the_server_names_a_newer_version()
    {
        var older = NewViewModel("1.0.0");
        var same = NewViewModel("1.1.0");
        await Task.WhenAll(older.StartupChecks, same.StartupChecks);

        Assert.True(older.LauncherOutdated);
        Assert.False(same.LauncherOutdated);
    }

    [Fact]
    public async Task Connectivity_checks_give_auth_patch_and_game_server_rows()
    {
        var anonymous = await new DiagnosticsService(_server.Url, "localhost", 7777, ".", "").RunConnectivityChecksAsync();
        var loggedIn = await new DiagnosticsService(_server.Url, "localhost", 7777, ".", await _server.LoginTokenAsync()).RunConnectivityChecksAsync();

        Assert.Equal(3, anonymous.Count);
        Assert.StartsWith("Auth server", anonymous[0].Name);
        Assert.True(anonymous[0].Ok);
        Assert.Equal("HTTP 401 — log in first to fully test", anonymous[1].Detail);
        Assert.StartsWith("Game server", anonymous[2].Name);
        Assert.True(loggedIn[1].Ok);
    }

    [AvaloniaFact]
    public async Task Diagnostics_runs_all_tests_and_sends_the_report()
    {
        var service = new DiagnosticsService(_server.Url, "localhost", 7777, ".", "");
        var vm = new DiagnosticsViewModel(service, null, null, null, "1.0.0");

        await vm.RunTestsCommand.ExecuteAsync(null);
        await vm.SendReportCommand.ExecuteAsync(null);

        Assert.Equal(3, vm.ConnectivityResults.Count);
        Assert.Equal("Report sent to server.", vm.SendStatusText);
        Assert.StartsWith("=== DalvaVia Diagnostics ===", File.ReadAllText(_server.ReportFile));
    }
}
