namespace Shared.Client.App.Interfaces;

public interface IPlatformTools {
  bool ShouldIBeRunning { get; }
  bool Pause { set; }
  void ClearCookies();
}
