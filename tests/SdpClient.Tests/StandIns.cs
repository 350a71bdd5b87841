using System.Diagnostics;

namespace SdpClient.Tests;

public sealed class StandIn : IDisposable
{
    private readonly Process _process;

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
        DataReceivedEventHandler onLine = (_, e) => { if (e.Data?.Contains(readyText) == true) ready.TrySetResult(e.Data); };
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

    public void Send(string line) => _process.StandardInput.WriteLine(line);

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
