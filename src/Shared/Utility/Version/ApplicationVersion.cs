/*
 * Holds an application name and version and works out the current one, preferring a fetcher set by
 * the host over the entry assembly.
 */
using System.Reflection;

namespace Shared.Utility.Version;

public class ApplicationVersion
{
    public ApplicationVersion(string name, string version)
    {
        Name = name;
        Version = version;
    }

    public string Name { get; private set; }
    public string Version { get; private set; }

    public static IAppVersionFetcher? VersionFetcher { get; set; }

    public override string ToString()
    {
        return Name + " " + Version;
    }

    public static ApplicationVersion Current()
    {
        if (VersionFetcher != null)
        {
            return VersionFetcher.Version();
        }

        var entry = Assembly.GetEntryAssembly();
        if (entry == null)
        {
            return new ApplicationVersion("Evsatix SDP Service", "0.0.0");
        }
        var assemblyVersion = entry.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
        // Uses the assembly's full display name and its informational version, which is null when
        // that attribute is absent.
        return new ApplicationVersion(entry.FullName, assemblyVersion?.InformationalVersion);
    }
}
