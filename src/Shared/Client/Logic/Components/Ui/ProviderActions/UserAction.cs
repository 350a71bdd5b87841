/*
 * Base for actions shown to the user. It holds the id, message, source and display flags, and each
 * subclass identifies its kind by overriding the abstract Type string.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public abstract class UserAction : ProcessingAction, IUserAction
    {
        public bool Prioritized { get; set; }
        public abstract string Type { get; }
        public string Id { get; set; }
        public bool Initializing { get; set; }
        public bool ShowSuccessfulCheck { get; set; }
        public string Message { get; set; }
        public string Source { get; set; }
        public bool ShowFullscreen { get; set; }
        public bool NotSupported { get; set; }
        public bool Dismissable { get; set; }

        protected UserAction(string id, string message, string source, string groupId)
        {
            Id = id;
            Message = message;
            Source = source;
            // A null or empty group id adds nothing to GroupIds, so subclasses that pass null
            // belong to no group.
            if (!string.IsNullOrEmpty(groupId))
            {
                GroupIds.Add(groupId);
            }
        }
    }
}
