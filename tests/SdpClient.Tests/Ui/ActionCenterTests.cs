/*
 * Unit tests for ActionCenter that run without a client process. One test checks that removing one
 * message of a group also drops its sibling and finishes the removed action. The other checks that
 * a password remedy's text form leaves out the entered password.
 */
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Types;

namespace SdpClient.Tests.Ui;

public class ActionCenterTests
{
    /// <summary>
    /// Claims no URL and ignores weblink subscriptions, so an ActionCenter can be built without a
    /// shortcut service; it is internal so UserActionTests can reuse it.
    /// </summary>
    internal class NoShortcuts : IShortcutHandler
    {
        public bool HandleUrl(string url) => false;

        public event WeblinkActivatedDelegate WeblinkActivated { add { } remove { } }
    }

    [Fact]
    public void RemovingOneActionOfAOneOfGroupRemovesTheWholeGroupAndFinishesIt()
    {
        var center = new ActionCenter(new NoShortcuts());
        var first = new DisplayMessageAction("first", "Call the help desk", "group-1");
        var second = new DisplayMessageAction("second", "Restart the device", "group-1");
        var motd = new MessageOfTheDayAction("Welcome");
        center.RequestNewInput(first);
        center.RequestNewInput(second);
        center.RequestNewInput(motd);
        // Set before removal so the assertion below can show that removal clears it.
        first.Processing = true;

        center.RemoveRequest(first);

        // Only the message of the day is left: second shares "group-1" with first, so it goes out
        // with it.
        Assert.Equal([motd], center.GetPendingConsumerActions());
        Assert.Null(center.GetUserActionFromId("second"));
        Assert.Equal(ActionState.Done, first.State);
        Assert.False(first.Processing);
    }

    [Fact]
    public void EnteredRemedyPasswordIsNotPrinted()
    {
        var action = new EnterPasswordCredentialsAction("id", "Sign in again", new RemedyProperties("remedy", Guid.Empty, "Site A"), null) { Password = "alice-password" };

        Assert.DoesNotContain("alice-password", action.ToString());
    }
}
