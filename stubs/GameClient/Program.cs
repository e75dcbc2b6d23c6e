// STAND-IN: not the real Gallelix game client, which is not part of this project. It takes what
// GameLauncherService.LaunchGameAsync hands a client (../shared/server-api.md): reads the arguments,
// connects to the named pipe, reads the session token line, writes all of it to its output and to
// received.txt beside itself, and exits.
using System;
using System.IO;
using System.IO.Pipes;

string Option(string name)
{
    var i = Array.IndexOf(args, name);
    return i >= 0 && i + 1 < args.Length ? args[i + 1] : "";
}

using var pipe = new NamedPipeClientStream(".", Option("--pipe"), PipeDirection.In);
pipe.Connect(10_000);
var token = new StreamReader(pipe).ReadLine();

var received = $"server={Option("--server")}\nport={Option("--port")}\nauth-url={Option("--auth-url")}\ntoken={token}\n";
Console.Write(received);
File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "received.txt"), received);
