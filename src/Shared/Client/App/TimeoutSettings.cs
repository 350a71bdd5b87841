namespace Shared.Client.App;

public class TimeoutSettings
{
    public int ConnectionTimeout { get; init; }
    public int LogicTimeout { get; init; }
    public int ConnectingStatusTimeout { get; init; }
    public int RunScriptTimeout { get; init; }
}
