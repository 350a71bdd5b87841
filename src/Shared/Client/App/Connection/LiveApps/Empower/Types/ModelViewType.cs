/*
 * Names the view states the app can present.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Types;

public enum ModelViewType { Setup, Login, Connecting, Connected, Disconnecting, NoneConnected, PartiallyConnected } ;
