/*
 * Callback type receiving a shortcut's uri, its source and a success flag.
 */
namespace Shared.Client.Logic.Components.Ui
{
    public delegate void AppShortcutLaunchedDelegate(string uri, string source, bool succeeded);
}
