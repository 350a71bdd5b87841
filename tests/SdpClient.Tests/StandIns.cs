using System.Diagnostics;

namespace SdpClient.Tests;

public sealed class StandIn : IDisposable
{
    private readonly Process _process;

    public StandIn(string program, string arguments, string readyText)
    {
        Port = TestPorts.Free();
        DataFolder = Directory.CreateTempSubdirectory("sdp-standin-").FullName;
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
