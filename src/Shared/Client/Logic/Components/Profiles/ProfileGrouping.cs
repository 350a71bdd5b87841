/*
 * Record, so two groupings compare equal by group id and name.
 */
namespace Shared.Client.Logic.Components.Profiles;

public record ProfileGrouping
{
    public string GroupId { get; init; }

    public string GroupName { get; set; }
}
