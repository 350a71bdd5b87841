/*
 * Runs external programs and returns their standard output as one string, optionally with standard
 * error appended. Execute and ExecuteShell build a ProcessStartInfo and hand it to
 * ExecuteWithProcStartInfo. ExecuteWithStdErr passes its arguments as a list and always collects
 * standard error. Each run reads stdout synchronously to its end, then waits up to 10 seconds for
 * exit. When standard error is collected, it also waits up to 5 seconds for stderr to finish. A
 * timeout is only logged, and the output read so far is still returned.
 */
using System.Diagnostics;
using Shared.Debug;

namespace Shared.Utility;

public static class ConsoleExecutor
{
    public static string Execute(string shellExecutor, string arguments, bool ignoreStdErr = false,
        bool collectStdErr = false)
    {
        // Standard error is redirected when it is either ignored or collected. With ignoreStdErr
        // alone it is read and dropped, so it neither reaches the console nor gets returned.
        ProcessStartInfo procStartInfo =
            new ProcessStartInfo(shellExecutor, arguments)
            {
                RedirectStandardError = ignoreStdErr || collectStdErr,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
        return ExecuteWithProcStartInfo(procStartInfo, collectStdErr);
    }

    public static string ExecuteWithProcStartInfo(ProcessStartInfo procStartInfo, bool collectStdErr = false)
    {
        using (var process = new Process())
        {
            process.StartInfo = procStartInfo;
            // Set from the reader thread when standard error ends (a null line), so the caller can
            // wait until every stderr line has been appended.
            ManualResetEvent stderrDone = new ManualResetEvent(false);
            string stderr = "";
            if (procStartInfo.RedirectStandardError)
            {
                process.ErrorDataReceived += (s, e) =>
                {
                    if (e.Data == null)
                    {
                        stderrDone.Set();
                    }
                    else
                    {
                        stderr += e.Data;
                        stderr += Environment.NewLine;
                    }
                };
            }

            process.Start();
            if (procStartInfo.RedirectStandardError)
            {
                process.BeginErrorReadLine();
            }

            // Reading stdout to the end blocks until the child closes it. Trailing CR and LF
            // characters are trimmed, so "ok" followed by a newline becomes "ok".
            var result = process.StandardOutput.ReadToEnd().TrimEnd(Environment.NewLine.ToCharArray());

            if (!process.WaitForExit(10000)) Log.Warn($"'{procStartInfo.FileName}' failed to complete in 10s");

            if (collectStdErr)
            {
                stderrDone.WaitOne(5000);
                // Stderr is appended directly after stdout with no separator: stdout "ok" and a
                // stderr line "warn" give "okwarn".
                result += stderr.TrimEnd(Environment.NewLine.ToCharArray());
            }

            if (procStartInfo.RedirectStandardOutput && !procStartInfo.UseShellExecute)
            {
                process.StandardOutput.Close();
            }

            return result;
        }
    }

    public static string ExecuteWithStdErr(string shellExecutor, IEnumerable<string> argumentList)
    {
        ProcessStartInfo procStartInfo =
            new ProcessStartInfo(shellExecutor)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
        var stderrDone = new ManualResetEvent(false);
        foreach (var arg in argumentList)
        {
            // Each list item becomes its own argument, quoted by the runtime, so values containing
            // spaces need no manual quoting.
            procStartInfo.ArgumentList.Add(arg);
        }

        using (var process = new Process { StartInfo = procStartInfo })
        {
            string stderr = "";
            process.ErrorDataReceived += (s, e) =>
            {
                if (e.Data == null)
                {
                    stderrDone.Set();
                }
                else
                {
                    stderr += e.Data;
                    stderr += Environment.NewLine;
                }
            };
            process.Start();
            process.BeginErrorReadLine();
            var result = process.StandardOutput.ReadToEnd().TrimEnd(Environment.NewLine.ToCharArray());

            if (!process.WaitForExit(10000)) Log.Warn($"'{procStartInfo.FileName}' failed to complete in 10s");

            if (procStartInfo.RedirectStandardOutput && !procStartInfo.UseShellExecute)
            {
                stderrDone.WaitOne(5000);
                process.StandardOutput.Close();
            }

            return result + stderr.TrimEnd(Environment.NewLine.ToCharArray());
        }
    }

    public static string ExecuteShell(string arguments, bool ignoreStdErr = false, bool collectStdErr = false)
    {
        var shell = "/bin/sh";
        var shellArg = "-c";
        var os = PlatformInformation.DetectOs();
        if (os == Debug.OperatingSystem.Windows)
        {
            shell = "cmd.exe";
            shellArg = "/C";
        }

        // The whole command is wrapped in double quotes after -c or /C, so "ls -l" runs as /bin/sh
        // -c "ls -l".
        return Execute(shell, $"{shellArg} \"{arguments}\"", ignoreStdErr, collectStdErr);
    }
}
