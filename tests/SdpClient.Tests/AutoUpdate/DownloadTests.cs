/*
 * Runs the installer auto-update logic against a local HttpListener that serves a small shell
 * script with an ETag header the test can change, and records every state the logic raises, except
 * Downloading, in a blocking queue. Serve counts GET requests and answers 500 once the ETag no
 * longer equals the first value, so a skipped download and a failed one can be told apart. Update
 * triggers an update and waits for the next recorded state. The test changes the ETag and the
 * subclass's Verified and Prepares flags between steps, so its steps depend on the order written.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using SdpClient.Tests.Domain;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.AutoUpdate.Types;

namespace SdpClient.Tests.AutoUpdate;

public sealed class DownloadTests : IDisposable
{
    private readonly HttpListener _server = new();
    /// <summary>
    /// A fresh GUID-named temp folder per test instance keeps runs apart; Dispose deletes it.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), $"sdp-update-{Guid.NewGuid()}");
    /// <summary>
    /// The state event is raised off the test thread; the blocking collection lets Update wait,
    /// with a timeout, until the handler adds a state.
    /// </summary>
    private readonly BlockingCollection<UpdateClientState> _states = new();
    private readonly CheckedInstallerLogic _logic;
    /// <summary>
    /// Incremented with Interlocked on Serve's task and read by the test to prove whether a GET
    /// really happened.
    /// </summary>
    private int _downloads;
    /// <summary>
    /// Holds the quotes as part of the value; Serve compares against exactly "\"v1\"".
    /// </summary>
    private string _etag = "\"v1\"";
    private readonly string _url;

    public DownloadTests()
    {
        var port = TestPorts.Free();
        _url = $"http://127.0.0.1:{port}/installer.sh";
        _server.Prefixes.Add($"http://127.0.0.1:{port}/");
        _server.Start();
        _ = Task.Run(Serve);
        _logic = new CheckedInstallerLogic(Path.Combine(_folder, "downloads"));
        // Downloading is filtered out so each Update call sees only the outcome of its trigger.
        _logic.UpdateStateChanged += result => { if (result.State != UpdateClientState.Downloading) _states.Add(result.State); };
    }

    // FileDownloader sets up its one HttpClient in its constructor, so a test process makes one update logic only.
    private sealed class CheckedInstallerLogic(string folder) : InstallerVersionUpdateLogic(new InMemorySettingsManager(), folder)
    {
        public bool Verified = true;
        public bool Prepares = true;

        /// <summary>
        /// Replaces real installer verification with the test's Verified flag.
        /// </summary>
        protected override bool VerifyInstaller(string filePath) => Verified;

        protected override void OnDownloadComplete(string filePath)
        {
            // Simulates a failure while the downloaded file is being prepared, before the base
            // handling runs.
            if (!Prepares) throw new IOException("No space left on device");
            base.OnDownloadComplete(filePath);
        }
    }

    private async Task Serve()
    {
        while (_server.IsListening)
        {
            var context = await _server.GetContextAsync();
            // Every request gets the current ETag whatever its method, while only GET is counted
            // as a download.
            context.Response.Headers["ETag"] = _etag;
            if (context.Request.HttpMethod == "GET")
            {
                Interlocked.Increment(ref _downloads);
                // After the ETag changes, a GET fails with 500 and no body, which the update logic
                // must treat as a failed download.
                if (_etag != "\"v1\"")
                {
                    context.Response.StatusCode = 500;
                }
                else
                {
                    await context.Response.OutputStream.WriteAsync(Encoding.ASCII.GetBytes("#!/bin/sh\n"));
                }
            }
            context.Response.Close();
        }
    }

    private UpdateClientState Update()
    {
        // FileDownloader drops a trigger until the previous download's task has ended, just after its state is raised.
        for (var attempt = 0; attempt < 30; attempt++)
        {
            _logic.TriggerVersionUpdate(_url, false);
            // Waits one second per trigger; 30 attempts give about 30 seconds before the
            // TimeoutException.
            if (_states.TryTake(out var state, TimeSpan.FromSeconds(1))) return state;
        }
        throw new TimeoutException("No update state was raised.");
    }

    [Fact]
    public void UnchangedETagSkipsTheDownloadAFailedDownloadKeepsThePreviousInstallerAndAnUnusableOneIsAnError()
    {
        Assert.Equal(UpdateClientState.Complete, Update());
        // A second update with the same ETag still reports Complete, and the count staying at 1
        // shows no GET was made.
        Assert.Equal(UpdateClientState.Complete, Update());
        Assert.Equal(1, _downloads);

        _etag = "\"v2\"";
        Assert.Equal(UpdateClientState.Error, Update());
        Assert.Equal(2, _downloads);
        // The failed v2 download leaves the earlier v1 installer on disk unchanged.
        Assert.Equal("#!/bin/sh\n", File.ReadAllText(Path.Combine(_folder, "downloads", "installer.sh")));

        _etag = "\"v1\"";
        _logic.Prepares = false;
        Assert.Equal(UpdateClientState.Error, Update());
        _logic.Verified = false;
        Assert.Equal(UpdateClientState.Error, Update());
        // The count staying at 2 shows the last two errors come from the prepare and verify steps,
        // not from a new GET.
        Assert.Equal(2, _downloads);
    }

    public void Dispose()
    {
        // Stopping the listener ends Serve's listening loop before the temp folder is removed.
        _server.Stop();
        if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
    }
}
