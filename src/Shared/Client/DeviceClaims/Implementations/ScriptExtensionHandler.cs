/*
 * Base for launchers that DeviceScriptHandler keys by Extension and asks for the ProcessStartInfo
 * that runs a script.
 */
using System.Diagnostics;

namespace Shared.Client.DeviceClaims.Implementations;

public abstract class ScriptExtensionHandler
{
    protected ScriptExtensionHandler(string extension)
    {
        Extension = extension;
    }

    public readonly string Extension;
    public abstract ProcessStartInfo CreateProcessInfo(string filePath, string args);
}
