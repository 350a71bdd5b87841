/*
 * Checks that runScript device claims only run a downloaded script when its SHA-256 matches the
 * checksum the controller lists. Both claims are answered by the download callback with the same
 * script bytes, but only "good" lists the real hash, so only that file is kept, made executable
 * and run, and its output becomes the claim value. Everything happens in a unique temp scripts
 * folder that the finally block removes.
 */
using System.Security.Cryptography;
using System.Text;
using SdpClient.Tests.Domain;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Setup;

namespace SdpClient.Tests.DeviceClaims;

public class DeviceScriptTests
{
    [Fact]
    public void DownloadedScriptRunsOnlyWhenItsChecksumMatchesAndItsOutputBecomesTheClaim()
    {
        var scriptsPath = Path.Combine(Path.GetTempPath(), $"sdp-scripts-{Guid.NewGuid()}");
        try
        {
            var script = Encoding.UTF8.GetBytes("#!/bin/sh\necho compliant\n");
            // Lowercase hex of the SHA-256 digest, 64 characters, the form the checksum contract
            // carries.
            var checksum = Convert.ToHexStringLower(SHA256.HashData(script));
            var settings = new InMemorySettingsManager { ScriptsPath = scriptsPath, TimeoutSettings = new() { RunScriptTimeout = 10000 } };
            var appConfig = new AppConfiguration(settings, new InMemorySecureStorage())
            {
                DeviceScriptHandler = new DeviceScriptHandler(settings)
            };
            var handler = new DeviceClaimsHandler(new Setup(settings, new InMemorySecureStorage()), appConfig, ClientType.Full);

            handler.StartDeviceClaimsUpdate(
                [
                    new OnDemandClaimContract { ClaimName = "good", Command = "runScript", Parameters = new() { ["name"] = "good" } },
                    new OnDemandClaimContract { ClaimName = "bad", Command = "runScript", Parameters = new() { ["name"] = "bad" } }
                ],
                [
                    new DeviceScriptChecksumContract { Name = "good", Filename = "good.sh", ChecksumSha256 = checksum },
                    new DeviceScriptChecksumContract { Name = "bad", Filename = "bad.sh", ChecksumSha256 = new string('0', 64) }
                ],
                names => names.Select(name => new DeviceScriptFileContract { Name = name, Filename = name + ".sh", File = script }).ToList());

            // The script prints "compliant" followed by a newline, yet the claim holds the text
            // without it.
            Assert.Equal("compliant", handler.DeviceClaimsToken.Plain["good"]);
            Assert.False(handler.DeviceClaimsToken.Plain.ContainsKey("bad"));
            // Needs a Unix file system to read the mode bits.
            Assert.True(File.GetUnixFileMode(Path.Combine(scriptsPath, "good.sh")).HasFlag(UnixFileMode.UserExecute));
            // A script whose checksum fails is not left on disk.
            Assert.False(File.Exists(Path.Combine(scriptsPath, "bad.sh")));
        }
        finally
        {
            if (Directory.Exists(scriptsPath))
            {
                Directory.Delete(scriptsPath, true);
            }
        }
    }
}
