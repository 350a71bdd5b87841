/*
 * Declares two parameterless callbacks and an action that reports Processing and signals when
 * processing is done.
 */
namespace Shared.Client.Logic.Components.Ui
{
    public delegate void ProcessingDoneDelegate();

    public delegate void ReadyDelegate();

    public interface IProcessingAction
    {
        event ProcessingDoneDelegate OnProcessingDone;

        bool Processing { get; }
    }
}
