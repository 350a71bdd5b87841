/*
 * Tests the Filesystem helpers inside a fresh temp subdirectory per test instance, which Dispose
 * deletes with everything in it.
 */
using Shared.Utility;

namespace SdpClient.Tests.Foundation;

public sealed class FilesystemTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("sdp-filesystem-").FullName;

    [Fact]
    public void CopyIntoALinkedFolderIsRefused()
    {
        var source = Path.Combine(_folder, "installer.sh");
        File.WriteAllText(source, "#!/bin/sh\n");
        var real = Directory.CreateDirectory(Path.Combine(_folder, "real")).FullName;
        var link = Directory.CreateSymbolicLink(Path.Combine(_folder, "link"), real).FullName;

        // Copying through a symbolic link to a folder returns false and leaves nothing in the real
        // target, while the same copy straight into the real folder succeeds.
        Assert.False(Filesystem.CopyAndVerifySize(source, Path.Combine(link, "copy.sh"), 10));
        Assert.False(File.Exists(Path.Combine(real, "copy.sh")));
        Assert.True(Filesystem.CopyAndVerifySize(source, Path.Combine(real, "copy.sh"), 10));
    }

    [Fact]
    public void RemovingFilesEmptiesEverySubfolder()
    {
        foreach (var name in new[] { "a", "b" })
        {
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(_folder, name, "inner")).FullName, "file"), name);
            File.WriteAllText(Path.Combine(_folder, name + ".txt"), name);
        }

        // Nested folders are removed as well as files, leaving the folder itself empty.
        Assert.True(Filesystem.RemoveFilesInFolder(_folder));
        Assert.Empty(Directory.GetFileSystemEntries(_folder));
    }

    public void Dispose() => Directory.Delete(_folder, true);
}
