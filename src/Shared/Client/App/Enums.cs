/*
 * Small enums for settings; Toggle and AttentionLevelSetting both start at Show.
 */
namespace Shared.Client.App;

public enum ShowOrHide { Show, Hide }
public enum Toggle { Show, Enabled, Disabled }
public enum AttentionLevelSetting { Show, Low, Medium, High }
