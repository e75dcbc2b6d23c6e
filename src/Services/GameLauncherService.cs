using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

namespace DalvaVia.Services
{
    /// <summary>
    /// Launches the game client with server settings as arguments and finds the client executable
    /// on disk.
    /// </summary>
    public class GameLauncherService
    {
        private readonly string _gameServerAddress;
        private readonly int _gameServerPort;
        private readonly string _authServerUrl;

        /// <summary>
        /// If authServerUrl is left at its default, the client receives an empty value after
        /// --auth-url.
        /// </summary>
        public GameLauncherService(string serverAddress, int serverPort, string authServerUrl = "")
        {
            _gameServerAddress = serverAddress;
            _gameServerPort = serverPort;
            _authServerUrl = authServerUrl;
        }

        /// <summary>
        /// Launches the game client with the session token passed securely via a named pipe.
        /// The token is never visible in the process command line.
        /// </summary>
        public async Task LaunchGameAsync(string gameClientPath, string sessionToken)
        {
            if (!File.Exists(gameClientPath))
                throw new FileNotFoundException($"Game client not found at: {gameClientPath}");

            // A fresh GUID makes each launch's pipe name unique. The "N" format leaves no hyphens
            // in the name.
            var pipeName = $"gallelix_auth_{Guid.NewGuid():N}";

            // Create the pipe before starting the client so it already exists when the client
            // tries to connect. A single instance means only one client can connect, and the pipe
            // is outbound only.
            await using var pipeServer = new NamedPipeServerStream(
                pipeName,
                PipeDirection.Out,
                maxNumberOfServerInstances: 1,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous);

            var startInfo = new ProcessStartInfo
            {
                FileName = gameClientPath,
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(gameClientPath)!
            };
            // ArgumentList quotes each entry separately. Null settings become empty strings, so
            // the client always gets all eight arguments in the same order.
            startInfo.ArgumentList.Add("--pipe");
            startInfo.ArgumentList.Add(pipeName);
            startInfo.ArgumentList.Add("--server");
            startInfo.ArgumentList.Add(_gameServerAddress ?? string.Empty);
            startInfo.ArgumentList.Add("--port");
            startInfo.ArgumentList.Add(_gameServerPort.ToString());
            startInfo.ArgumentList.Add("--auth-url");
            startInfo.ArgumentList.Add(_authServerUrl ?? string.Empty);

            if (Process.Start(startInfo) == null)
                throw new Exception("Failed to start game client process");

            // Wait up to 10 seconds for the game client to connect to the pipe
            using var connectCts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            try
            {
                // When the 10-second token fires, this throws OperationCanceledException, which
                // the catch below turns into a TimeoutException. The token is written only after
                // the client has connected.
                await pipeServer.WaitForConnectionAsync(connectCts.Token);
                using var writer = new StreamWriter(pipeServer);
                // The token ends with a newline, so the client can read it as one line.
                await writer.WriteLineAsync(sessionToken);
                await writer.FlushAsync();
            }
            catch (OperationCanceledException)
            {
                throw new TimeoutException("Game client did not connect to pipe within 10 seconds");
            }
        }

        /// <summary>
        /// Returns the canonical install directory for the game client.
        /// </summary>
        public static string GetDefaultGameClientDir()
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            return Path.Combine(baseDir, "GameClient");
        }

        /// <summary>
        /// Searches a list of candidate paths for the game client executable.
        /// Returns the first path that exists, or null if not found.
        /// </summary>
        public static string? DetectGameClientPath()
        {
            var appDir = AppDomain.CurrentDomain.BaseDirectory;

            // App dir, then up 1, 2, 3 levels
            var candidates = new[]
            {
                Path.Combine(appDir, "GameClient", "Gallelix.exe"),               // subfolder of the app dir
                Path.Combine(appDir, "..", "Builds", "Gallelix.exe"),             // one level up
                Path.Combine(appDir, "..", "..", "Builds", "Gallelix.exe"),       // two levels up
                Path.Combine(appDir, "..", "..", "..", "Builds", "Gallelix.exe"), // three levels up
                Path.Combine(appDir, "Gallelix.exe"),                             // alongside launcher
                @"C:\Gallelix\Gallelix\Builds\Gallelix.exe"                       // absolute fallback
            };

            // The array order sets the priority, and the first existing file wins. For example, a
            // copy in the GameClient subfolder beats one that sits next to the launcher.
            foreach (var candidate in candidates)
            {
                // GetFullPath resolves the ".." segments, so the caller always gets an absolute
                // path.
                var full = Path.GetFullPath(candidate);
                if (File.Exists(full))
                    return full;
            }

            return null;
        }
    }
}
