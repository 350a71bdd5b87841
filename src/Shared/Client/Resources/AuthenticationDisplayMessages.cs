/*
 * Sign-in failure texts per method. The base class gives the password text, and each subclass
 * overrides AuthenticationFailed, so a caller holding the base type shows the text of whichever
 * subclass it was given.
 */
namespace Shared.Client.Resources;

public class AuthenticationDisplayMessages
{
    public virtual string AuthenticationFailed => "The username or password is wrong.";
}

public class CertificateAuthenticationDisplayMessages : AuthenticationDisplayMessages
{
    public override string AuthenticationFailed => "Sign-in with the certificate was refused.";
}

public class SamlAuthenticationDisplayMessages : AuthenticationDisplayMessages
{
    public override string AuthenticationFailed => "Sign-in with SAML was refused.";
}

public class OidcAuthenticationDisplayMessages : AuthenticationDisplayMessages
{
    public override string AuthenticationFailed => "Sign-in with OpenID Connect was refused.";
}
