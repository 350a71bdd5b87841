/*
 * Request body with no members.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class VerifyUserApprovalContract
{
}
