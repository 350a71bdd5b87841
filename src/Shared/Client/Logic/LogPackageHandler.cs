/*
 * Builds a support zip and returns its path. A temporary folder gets a system.json holding OS
 * details, client version, the settings manager's serialized state and whatever OnSaveLogs
 * returned. The zip takes every log file that exists, that folder under the name "extra", and the
 * provider's custom system information.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Debug;
using Shared.Utility;
using Shared.Utility.Json;

namespace Shared.Client.Logic;

public class LogPackageHandler
{
    private readonly ISettingsManager _settingsManager;
    private readonly ISystemInformationProvider _systemInformationProvider;

    public LogPackageHandler(ISettingsManager settingsManager, ISystemInformationProvider systemInformationProvider)
    {
        _settingsManager = settingsManager;
        _systemInformationProvider = systemInformationProvider;
    }

    /// <summary>
    /// Handlers get the extra folder's path and may add files to it. With several handlers only the
    /// last return value is kept, and with none appShortcuts is null.
    /// </summary>
    public event Func<string, AppShortcutStore> OnSaveLogs;

    public string SaveLogs()
    {
        var extraFolder = Filesystem.CreateTempDirectory();
        try
        {
            var appShortcuts = OnSaveLogs?.Invoke(extraFolder);
            File.WriteAllText(Path.Combine(extraFolder, "system.json"), new
            {
                os = _systemInformationProvider.OsInformation,
                clientVersion = _systemInformationProvider.GetClientVersion(),
                settings = _settingsManager,
                appShortcuts
            }.ToJson(Serializer.IndentedJson));

            var paths = Log.LogFiles.Where(File.Exists).Select(path => (path, Path.GetFileName(path)))
                .Append((extraFolder, "extra"))
                .Concat(_systemInformationProvider.GetCustomSystemInformation(Array.Empty<Uri>()));
            var zipPath = Filesystem.CreateTempZipFromPaths(paths);
            Log.Info($"Log package saved to '{zipPath}'.");
            return zipPath;
        }
        finally
        {
            // Runs only after CreateTempZipFromPaths has returned or thrown, so the folder is
            // present while the zip is built and is removed in either case.
            Directory.Delete(extraFolder, true);
        }
    }
}
