using System.Diagnostics;

namespace SdpClient.Tests;

public sealed class StandIn : IDisposable
{
    private readonly Process _process;
    private readonly List<string> _output = new();

    public StandIn(string program, string arguments, string readyText, Action<string> prepare = null)
    {
        Port = TestPorts.Free();
        DataFolder = Directory.CreateTempSubdirectory("sdp-standin-").FullName;
        prepare?.Invoke(DataFolder);
        var ready = new TaskCompletionSource<string>();
        _process = Process.Start(new ProcessStartInfo("dotnet",
            $"{Path.Combine(AppContext.BaseDirectory, program)} --port {Port} --data {DataFolder} {arguments}")
        {
            RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true
        })!;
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
        Assert.True(ready.Task.Wait(TimeSpan.FromSeconds(60)), $"{program} did not start");
        ReadyLine = ready.Task.Result;
    }

    public int Port { get; }

    public string DataFolder { get; }

    public string ReadyLine { get; }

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
                var line = _output.Skip(since).FirstOrDefault(l => texts.All(l.Contains));
                if (line != null) return line;
            }
            Thread.Sleep(200);
        } while (DateTime.UtcNow < deadline);
        Assert.Fail($"no output line with '{string.Join("', '", texts)}'");
        return null;
    }

    public void Dispose()
    {
        _process.Kill(true);
        _process.WaitForExit();
    }
}

public sealed class ControllerStandIn : IDisposable
{
    public StandIn Process { get; } = new("Controller.dll", "", "Profile link: ");

    public string ProfileLink => Process.ReadyLine[(Process.ReadyLine.IndexOf("sdp://", StringComparison.Ordinal))..];

    public void Dispose() => Process.Dispose();
}

public sealed class StandIns : IDisposable
{
    public ControllerStandIn Controller { get; } = new();

    public StandIn Vpnd { get; } = new("Vpnd.dll", "", "stand-in listening");

    public StandIn StartClient(string mode, out int port)
    {
        var clientPort = TestPorts.Free();
        port = clientPort;
        return new StandIn("SdpClient.dll", mode, "Started listening", dataFolder => File.WriteAllText(
            Path.Combine(dataFolder, "settings.json"),
            $"{{\"VpndPort\": {Vpnd.Port}, \"ServicePort\": {clientPort}, \"UiPort\": {clientPort}}}"));
    }

    public void Dispose()
    {
        Controller.Dispose();
        Vpnd.Dispose();
    }
}
