namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    /// <summary>
    /// Binding of function provided by Native UI to Logic.
    /// </summary>
    public interface INativeUIBinding
    {
        /// <summary>
        /// Marks the native UI as open (not actually opening any windows or processes).
        /// </summary>
        void UICommunicationOpen();

        bool HasOtpApp();

        /// <summary>
        /// Lets callers test an intent string before passing that same string to LaunchOtpIntent.
        /// </summary>
        bool CanLaunchOtpIntent(string intent);

        void LaunchOtpIntent(string intent);

        void LaunchScannerIntent();

        void SendLog(string tempZipPath);

        void WipeData();

        bool Ping(string host, int timeout);
    }
}
