using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using DalvaVia.Services;
using DalvaVia.ViewModels;
using Xunit;

namespace DalvaVia.Tests;

/// <summary>Download Game, Play and Uninstall Game against the AuthServer and GameClient stand-ins.</summary>
public class GameClientJobTests : IClassFixture<AuthServerStub>
{
    private static readonly string ClientDir = GameLauncherService.GetDefaultGameClientDir();
    private readonly AuthServerStub _server;

    public GameClientJobTests(AuthServerStub server) => _server = server;

    /// <summary>Logged in, with no client installed.</summary>
    private async Task<MainViewModel> LoggedInAsync()
    {
        if (Directory.Exists(ClientDir)) Directory.Delete(ClientDir, recursive: true);
        var vm = new MainViewModel(new LauncherConfig { AuthServerUrl = _server.Url, GameServerAddress = "localhost", GameServerPort = 7788 });
        vm.LoginUsername = "tester";
        vm.LoginPassword = "secret";
        await vm.LoginCommand.ExecuteAsync(null);
        Assert.True(vm.IsLoggedIn);
        return vm;
    }

    [Fact]
    public async Task Download_puts_the_served_files_into_the_client_folder()
    {
        var vm = await LoggedInAsync();
        Assert.True(vm.GameClientMissing);

        await vm.DownloadGameCommand.ExecuteAsync(null);

        Assert.Equal("", vm.LoginStatusText);
        Assert.False(vm.GameClientMissing);
        Assert.Equal(1.0, vm.UpdateProgress);
        foreach (var served in Directory.GetFiles(_server.PatchDir))
            Assert.Equal(File.ReadAllBytes(served), File.ReadAllBytes(Path.Combine(ClientDir, Path.GetFileName(served))));
    }

    [Fact]
    public async Task Download_with_a_token_the_server_does_not_know_shows_the_401_text()
    {
        var vm = await LoggedInAsync();
        _server.Restart();

        await vm.DownloadGameCommand.ExecuteAsync(null);

        Assert.Equal(DownloadErrorFormatter.Format("Download", new HttpRequestException(), 401), vm.LoginStatusText);
        Assert.True(vm.GameClientMissing);
    }

    [Fact]
    public async Task Play_hands_the_login_token_and_the_configured_server_to_the_client()
    {
        var vm = await LoggedInAsync();
        await vm.DownloadGameCommand.ExecuteAsync(null);

        await vm.PlayCommand.ExecuteAsync(null);

        Assert.Equal("", vm.LoginStatusText);
        var receivedFile = Path.Combine(ClientDir, "received.txt");
        for (var waited = 0; !File.Exists(receivedFile) && waited < 10_000; waited += 100) await Task.Delay(100);
        var received = File.ReadAllLines(receivedFile);
        Assert.Equal(["server=localhost", "port=7788", "auth-url=" + _server.Url], received[..3]);
        // The token the client got is the login's: the server accepts it.
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", received[3]["token=".Length..]);
        Assert.True((await http.GetAsync(_server.Url + "/patch/manifest")).IsSuccessStatusCode);
        Assert.Equal("Play", vm.PlayButtonText);
    }

    [Fact]
    public async Task Uninstall_removes_the_client_folder()
    {
        var vm = await LoggedInAsync();
        await vm.DownloadGameCommand.ExecuteAsync(null);

        vm.UninstallGameCommand.Execute(null);

        Assert.False(Directory.Exists(ClientDir));
        Assert.True(vm.GameClientMissing);
    }
}
