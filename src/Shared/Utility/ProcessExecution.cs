/*
 * Starts external processes. OpenUrl hands a URL to the operating system shell or to a given
 * browser executable. RunProcessAndGetOutput runs a command, captures stdout and stderr
 * asynchronously and logs the outcome. Launch failures reported as Win32Exception are logged and
 * rethrown as ErrorMessageException carrying a display message. RunProcessAndGetOutput returns the
 * trimmed stdout when the process exits within the timeout, and null after trying to kill one that
 * overran it.
 */
using System.Diagnostics;
using System.Text;
using Shared.Client.Logic.Exceptions;
using Shared.Debug;

namespace Shared.Utility;

public static class ProcessExecution
{
    public static bool OpenUrl(string url)
    {
        try
        {
            var process = Process.Start(
                new ProcessStartInfo
                {
                    FileName = url,
                    WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    UseShellExecute = true,
                    ErrorDialog = true
                }
            );
            // Process.Start returns null when the shell handles the URL without starting a new
            // process, which is reported as false.
            return process is not null;
        }
        catch (System.ComponentModel.Win32Exception e)
        {
            Debug.Log.Error($"Something went wrong when launching URL '{url}' with message '{e.Message}'");
            throw new ErrorMessageException(Client.Resources.DisplayMessages.ProcessFailedToStart);
        }
    }

    public static bool OpenUrl(string browserPath, string url, params string[] arguments)
    {
        try
        {
            // The URL is the first argument, and any extra arguments follow it in order.
            var procStartInfo = new ProcessStartInfo
            {
                FileName = browserPath,
                ArgumentList = { url },
                WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                UseShellExecute = true,
                ErrorDialog = true
            };
            foreach (var arg in arguments)
            {
                procStartInfo.ArgumentList.Add(arg);
            }

            var process = Process.Start(procStartInfo);
            return process is not null;
        }
        catch (System.ComponentModel.Win32Exception e)
        {
            Debug.Log.Error($"Something went wrong when launching URL '{string.Join(" ", arguments)}' with message '{e.Message}'");
            throw new ErrorMessageException(Client.Resources.DisplayMessages.ProcessFailedToStart);
        }
    }

    public static string? RunProcessAndGetOutput(string path, string args, ProcessStartInfo? processInfo = null,
        int timeout = 5000, bool onlyLogError = false)
    {
        var timer = new Stopwatch();
        timer.Start();

        // A supplied processInfo is used in place of path and args, which then only appear in log
        // lines. It is modified in place to redirect both streams.
        processInfo ??= new ProcessStartInfo(path, args);
        processInfo.RedirectStandardOutput = true;
        processInfo.RedirectStandardError = true;
        processInfo.UseShellExecute = false;
        processInfo.CreateNoWindow = true;

        var stdout = new StringBuilder();
        var stderr = new StringBuilder();

        using var process = new Process();
        process.StartInfo = processInfo;

        // The assumption that Process.WaitForExit() returns when child closes stderr on Mac OS X is not correct.
        // Mono will signal when children have exited (SIGCHLD, receiving child) or new data ready to read
        // (stdin, receiving child stdio handles) so we need to wait for both signals.
        var countdownEvent = new CountdownEvent(2);
        // Each handler signals once when its stream ends (null Data), so the countdown reaches
        // zero only after both stdout and stderr are drained.
        process.OutputDataReceived += (_, e) =>
        {
            if (e.Data is not null) stdout.AppendLine(e.Data);
            else countdownEvent.Signal();
        };
        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is not null) stderr.AppendLine(e.Data);
            else countdownEvent.Signal();
        };

        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        if (process.WaitForExit(timeout))
        {
            // After exit, waits at most half the timeout for both streams to finish, for example
            // 2500 ms for the default 5000. The result of this wait is ignored, so whatever was
            // captured by then is used.
            countdownEvent.Wait(timeout / 2);
            timer.Stop();
            var stdoutString =  stdout.ToString().Trim();
            var stdoutToLog = stdoutString.Replace(Environment.NewLine, "\\n").Trim();
            Log.Debug($"Full stdout: {stdoutToLog}");
            // The Info line shows at most 100 characters plus the full length: a 250-character
            // output logs its first 100, then ...[250]. The Debug line above keeps it all.
            if (stdoutToLog.Length > 100)
            {
                var stdOutLength = stdoutToLog.Length;
                stdoutToLog = $"{stdoutToLog.Substring(0, 100)}...[{stdOutLength}]";
            }

            // onlyLogError leaves stdout out of the Info line, though it is still logged at Debug.
            if (!onlyLogError)
            {
                Log.Info($"'{path} {args}' finished with return code {process.ExitCode}. " +
                         $"stdout: \"{stdoutToLog}\", " +
                         $"stderr: \"{stderr.ToString().Trim()}\", " +
                         $"elapsed: {timer.Elapsed.TotalMilliseconds}ms");
            }
            else
            {
                Log.Info($"'{path} {args}' finished with return code {process.ExitCode}. " +
                         $"stderr: \"{stderr.ToString().Trim()}\", " +
                         $"elapsed: {timer.Elapsed.TotalMilliseconds}ms");
            }
            return stdoutString;
        }

        //Didnt terminate, kill it.
        timer.Stop();
        Log.Warn($"Process '{path} {args}' took longer ({timer.Elapsed.TotalMilliseconds}ms) than the timeout of {timeout} milliseconds. Killing it.");
        try
        {
            // Kill failures, such as the process having just exited, are logged, and the method
            // still returns null.
            process.Kill();
        }
        catch (Exception e)
        {
            Log.Warn($"Failed to kill process '{path}'. {e.Message}");
        }

        return null;
    }
}
