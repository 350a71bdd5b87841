/*
 * Defers applying a profile configuration: the constructor stores an async delegate, and every
 * ApplyProfileConfigurationAsync call invokes it afresh and returns its task.
 */
using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.UserAction;

public class ProfileConfigurationUpdateConsumable : IConsumable
{
    private readonly Func<Task> _applyProfileConfiguration;

    public ProfileConfigurationUpdateConsumable(Func<Task> applyProfileConfiguration)
    {
        _applyProfileConfiguration = applyProfileConfiguration;
    }

    public Task ApplyProfileConfigurationAsync() => _applyProfileConfiguration();
}
