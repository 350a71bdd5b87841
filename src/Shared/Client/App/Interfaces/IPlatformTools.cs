/*
 * Platform hooks for run state, pausing and cookie clearing. The null version always runs and
 * ignores pause, while the headless version runs only while not paused.
 */
namespace Shared.Client.App.Interfaces;

public interface IPlatformTools {
    bool ShouldIBeRunning { get; }
    bool Pause { set; }
    void ClearCookies();
}

public class NullPlatformTools : IPlatformTools {
    public bool ShouldIBeRunning => true;

    public bool Pause {
        set {
        }
    }

    public virtual void ClearCookies() { }
}

public class AlwaysOnHeadlessPlatformTools : IPlatformTools {
    public bool ShouldIBeRunning => !Pause;
    public void ClearCookies() { }
    public bool Pause { get; set; } = false;
}
