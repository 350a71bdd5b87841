/*
 * Contract for checking, saving and running device scripts. CleanUp has an empty default body, so
 * implementations that hold no file handles need not supply one.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.DeviceClaims.Interfaces
{
    public interface IDeviceScriptHandler
    {
        public Dictionary<string, string> CheckScripts(List<DeviceScriptChecksumContract> scriptChecksums, out Dictionary<string, string> scriptsAlreadyExist);
        public Task SaveScriptsAsync(Task<List<DeviceScriptFileContract>> downloadTask);
        public Task<string> RunDeviceScriptAsync(Task<string> scriptDownloadTask, string args, int timeout);
        public void CleanUp() { }
    }
}
