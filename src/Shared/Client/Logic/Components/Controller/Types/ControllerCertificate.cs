/*
 * Builds a certificate storage key from the URL authority and the distinguished name, for example
 * 'ctl.example:8443/CN=ca'.
 */
namespace Shared.Client.Logic.Components.Controller.Types;

public static class ControllerCertificate
{
    public static string CreateCertificateStorageName(ControllerUrl controllerUrl, string distinguishedName)
    {
        return $"{controllerUrl.Url.Authority}/{distinguishedName}";
    }
}
