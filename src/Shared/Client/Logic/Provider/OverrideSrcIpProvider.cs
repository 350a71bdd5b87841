/*
 * Holds an optional override source IP and raises OnOverrideSrcUpdated only when an assignment
 * changes the string value.
 */
namespace Shared.Client.Logic.Provider;

public class OverrideSrcIpProvider
{
    private string? _overrideSrcIp;
    public event Action? OnOverrideSrcUpdated; 
    public string? OverrideSrcIp
    {
        get => _overrideSrcIp;
        set
        {
            var oldValue = _overrideSrcIp;
            _overrideSrcIp = value;
            if (_overrideSrcIp != oldValue)
            {
                OnOverrideSrcUpdated?.Invoke();
            }
        }
    }
}
