using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// Numeric and boolean members read 0 and false when absent from the JSON; the string members stay
/// null.
/// </summary>
public class BrowserInformation
{
    [JsonPropertyName("name")] 
    public string? Name { get; set; }

    [JsonPropertyName("version")]
    public string? Version { get; set; }

    [JsonPropertyName("engine")] 
    public string? Engine { get; set; }

    [JsonPropertyName("deviceType")]
    public string? DeviceType { get; set; }
        
    [JsonPropertyName("cpuArch")] 
    public string? CpuArch { get; set; }

    [JsonPropertyName("timezone")] 
    public string? TimeZone { get; set; }

    [JsonPropertyName("plugins")] 
    public string[]? Plugins { get; set; }

    [JsonPropertyName("isJavaEnabled")] 
    public bool IsJavaEnabled { get; set; }

    [JsonPropertyName("screenWidth")] 
    public int ScreenWidth { get; set; }

    [JsonPropertyName("screenHeight")] 
    public int ScreenHeight { get; set; }
}

/// <summary>
/// Unlike the other contracts, none of these properties carries JsonPropertyName, so their JSON
/// names depend on the serializer's naming policy and case settings.
/// </summary>
public class SetSystemInformationContract
{
    /// <summary>
    /// System locale running the srx.<br/>
    /// i.e. en-us
    /// </summary>
    public string? Locale { get; set; }
        
    /// <summary>
    /// Operating system running the sdp.<br/>
    /// i.e. iOS, Windows
    /// </summary>
    public string? Os { get; set; }
        
    /// <summary>
    /// Version of the operating system running the sdp.<br/>
    /// i.e. 17.4.1, 11.0.19045
    /// </summary>
    public string? Version { get; set; }
        
    /// <summary>
    /// Device ID of the client<br/>
    /// i.e. A0DF5857-E15D-4661-A450-C0087DCD6BC9
    /// </summary>
    public string? DeviceId { get; set; }
    
    /// <summary>
    /// Null when the request carries no browser details.
    /// </summary>
    public BrowserInformation? Browser { get; set; }

    public string? Host { get; set; }
}
