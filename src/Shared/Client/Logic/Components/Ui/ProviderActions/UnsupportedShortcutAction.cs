namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class UnsupportedShortcutAction : UserAction
    {
        /// <summary>
        /// Fresh GUID id. Only the source is recorded.
        /// </summary>
        public UnsupportedShortcutAction(string source) : base(Guid.NewGuid().ToString(), null, source, null)
        {
        }

        public override string Type => "unsupportedShortcut";
    }
}
