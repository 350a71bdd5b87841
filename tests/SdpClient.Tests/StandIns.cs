/*
 * Starts helper programs as dotnet child processes, each with a free port and its own temporary
 * data folder, and records every stdout and stderr line for tests to wait for or count. The
 * StandIn constructor blocks until a line containing the ready text appears. A line's position in
 * the list lets WaitForOutput look only at output after an OutputMark. StandIns and ProxyStandIns
 * bundle a controller with a Vpnd process for use as class fixtures, and Client launches the
 * client program after writing its settings file.
 */
using System.Diagnostics;

namespace SdpClient.Tests;

public sealed class StandIn : IDisposable
{
    private readonly Process _process;
    /// <summary>
    /// Written by both the output handler and the error handler, so every access takes the lock.
    /// </summary>
    private readonly List<string> _output = new();

    public StandIn(string program, string arguments, string readyText, Action<string> prepare = null)
    {
        Port = TestPorts.Free();
        DataFolder = Directory.CreateTempSubdirectory("sdp-standin-").FullName;
        // prepare runs before the process starts, so the files it writes are present at startup.
        prepare?.Invoke(DataFolder);
        var ready = new TaskCompletionSource<string>();
        _process = Process.Start(new ProcessStartInfo("dotnet",
            $"{Path.Combine(AppContext.BaseDirectory, program)} --port {Port} --data {DataFolder} {arguments}")
        {
            RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true
        })!;
        // Null data marks the end of a stream. TrySetResult keeps the first ready line and ignores
        // later matches.
        DataReceivedEventHandler onLine = (_, e) =>
        {
            if (e.Data == null) return;
            lock (_output) _output.Add(e.Data);
            if (e.Data.Contains(readyText)) ready.TrySetResult(e.Data);
        };
        _process.OutputDataReceived += onLine;
        _process.ErrorDataReceived += onLine;
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        // Fails the test if no ready line appears within 60 seconds.
        Assert.True(ready.Task.Wait(TimeSpan.FromSeconds(60)), $"{program} did not start");
        ReadyLine = ready.Task.Result;
    }

    public int Port { get; }

    public string DataFolder { get; }

    public string ReadyLine { get; }

    /// <summary>
    /// The number of lines recorded so far; passing it to WaitForOutput skips every earlier line.
    /// </summary>
    public int OutputMark { get { lock (_output) return _output.Count; } }

    public void Send(string line) => _process.StandardInput.WriteLine(line);

    /// <summary>Waits for an output line (after <paramref name="since"/>) that contains all the texts.</summary>
    public string WaitForOutput(int since, params string[] texts)
    {
        var deadline = DateTime.UtcNow.AddSeconds(60);
        do
        {
            lock (_output)
            {
                // Skip(since) ignores lines before the mark, and a line matches only if it
                // contains every given text.
                var line = _output.Skip(since).FirstOrDefault(l => texts.All(l.Contains));
                if (line != null) return line;
            }
            Thread.Sleep(200);
        } while (DateTime.UtcNow < deadline);
        Assert.Fail($"no output line with '{string.Join("', '", texts)}'");
        return null;
    }

    public int CountLines(string text)
    {
        lock (_output) return _output.Count(line => line.Contains(text));
    }

    public static StandIn Client(string mode, int vpndPort, out int port)
    {
        var clientPort = TestPorts.Free();
        port = clientPort;
        // ServicePort and UiPort share one port, which is also returned to the caller. VpndPort is
        // written exactly as given, 0 included.
        return new StandIn("SdpClient.dll", mode, "Started listening", dataFolder => File.WriteAllText(
            Path.Combine(dataFolder, "settings.json"),
            $"{{\"VpndPort\": {vpndPort}, \"ServicePort\": {clientPort}, \"UiPort\": {clientPort}}}"));
    }

    public void Dispose()
    {
        // Kill(true) ends the whole process tree before the wait for exit.
        _process.Kill(true);
        _process.WaitForExit();
    }
}

public sealed class ControllerStandIn : IDisposable
{
    public ControllerStandIn() : this("")
    {
    }

    internal ControllerStandIn(string arguments)
    {
        Process = new StandIn("Controller.dll", arguments, "Profile link: ");
    }

    public StandIn Process { get; }

    public string ProfileLink => Process.ReadyLine[(Process.ReadyLine.IndexOf("sdp://", StringComparison.Ordinal))..];

    public void Dispose() => Process.Dispose();
}

public sealed class StandIns : IDisposable
{
    public ControllerStandIn Controller { get; } = new();

    /// <summary>
    /// A single Vpnd process, shared by every client that StartClient launches.
    /// </summary>
    public StandIn Vpnd { get; } = new("Vpnd.dll", "", "stand-in listening");

    public StandIn StartClient(string mode, out int port) => StandIn.Client(mode, Vpnd.Port, out port);

    public void Dispose()
    {
        Controller.Dispose();
        Vpnd.Dispose();
    }
}

/// <summary>The controller with its gateways on free ports, and the gateway stand-in accepting their tunnels.</summary>
public sealed class ProxyStandIns : IDisposable
{
    public ProxyStandIns()
    {
        // Copies controller.json into a fresh folder, replacing the two fixed gateway addresses
        // with free ports.
        var config = Path.Combine(Directory.CreateTempSubdirectory("sdp-proxy-").FullName, "controller.json");
        File.WriteAllText(config, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "controller.json"))
            .Replace("127.0.0.1:5611", $"127.0.0.1:{TestPorts.Free()}").Replace("127.0.0.1:5612", $"127.0.0.1:{TestPorts.Free()}"));
        Controller = new ControllerStandIn($"--config {config}");
        // Needs the controller's data folder for --tunnels, so it starts after the controller.
        Gateways = new StandIn("Vpnd.dll", $"--tunnels {Controller.Process.DataFolder}", "stand-in listening");
    }

    public ControllerStandIn Controller { get; }

    public StandIn Gateways { get; }

    public void Dispose()
    {
        Controller.Dispose();
        Gateways.Dispose();
    }
}
