/*
 * Four outcomes of a processing step; Continue is zero and so the default.
 */
namespace Shared.Client.Logic.Components.Gateway.Types
{
    public enum ProcessResult
    {
        Continue,
        Failed,
        Success,
        Aborted
    }
}
