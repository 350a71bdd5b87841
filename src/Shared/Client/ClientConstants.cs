/*
 * Shared client constants, including a length of four and a three-dot placeholder.
 */
namespace Shared.Client;

public static class ClientConstants {
  public const string ProductName = "Evsatix SDP";
  public const string SiteConfigStaticId = "staticid";
  public const int LeftSpaLength = 4;
  public const string SpaPlaceHolder = "...";
}
