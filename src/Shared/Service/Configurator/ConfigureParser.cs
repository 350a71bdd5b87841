/*
 * Applies settings from a ConfigurationContract and reports which settings are currently stored.
 * ParseConfigureParams copies the contract into ConfiguratorParams and then runs one parse step
 * per setting in a fixed order. Each step returns null when its input is absent; those nulls are
 * removed before returning. Otherwise a step returns a result with a success flag and a message.
 * ParseControllerUrl passes the identity provider name found during URL validation to the next
 * step through an out variable. GetConfig builds status entries from the selected Setup profile
 * and IConfiguratorManager, and RemoveConfig clears profiles and stored settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Tokens;
using Shared.Client.Url;
using Shared.Debug;
using Shared.Extensions;
using Shared.Service.Configurator.Contracts;

namespace Shared.Service.Configurator
{
    /// <summary>
    /// A flat copy of the contract's settings; ControllerUrl is taken from the contract's
    /// ProfileLink.
    /// </summary>
    public struct ConfiguratorParams
    {
        public string ControllerUrl;
        public string Username;
        public string Password;
        public string AuthenticationCertificatePath;
        public string AuthenticationCertificatePassword;
        public string LocalComputerCertificateName;
        /// <summary>
        /// Null when the contract carries no log level, which ParseLogLevel treats as leaving the
        /// current level unchanged.
        /// </summary>
        public LogLevel? LogLevel;

        /// <summary>
        /// Fields are mapped one to one, except the log level, which is converted with ToLogLevel
        /// only when present so that an absent level stays null.
        /// </summary>
        public static ConfiguratorParams ParseFromContract(ConfigurationContract contract)
        {
            return new ConfiguratorParams
            {
                ControllerUrl = contract.ProfileLink,
                Password = contract.Password,
                Username = contract.Username,
                AuthenticationCertificatePath = contract.AuthenticationCertificatePath,
                AuthenticationCertificatePassword = contract.AuthenticationCertificatePassword,
                LocalComputerCertificateName = contract.LocalComputerCertificateName,
                LogLevel = contract.LogLevel?.ToLogLevel()
            };
        }
    }

    public class ConfigureParser
    {
        private readonly IConfiguratorManager _configuratorManager;
        private readonly Setup _setup;

        /// <summary>
        /// These identifiers tag each ConfigurationInformationContract returned by GetConfig, so
        /// callers can tell the entries apart.
        /// </summary>
        public const string ProfileIdentifier = "profile";
        public const string ProviderIdentifier = "identityprovider";
        public const string CredentialsIdentifier = "credentials";
        public const string AuthenticationCertificateIdentifier = "authenticationcertificatepath";

        public ConfigureParser(IConfiguratorManager configuratorManager, Setup setup)
        {
            _configuratorManager = configuratorManager;
            _setup = setup;
        }

        /// <summary>
        /// The identity provider step must follow ParseControllerUrl, because it reads the name
        /// that call writes into identityProviderName.
        /// </summary>
        public List<ParseResultContract> ParseConfigureParams(ConfigurationContract configurationContract)
        {
            var configParams = ConfiguratorParams.ParseFromContract(configurationContract);
            // The local computer certificate step runs after the file certificate step. If both
            // are supplied and both succeed, it overwrites PreferredAuthenticationCertificateName
            // and sets UseLocalComputerCertificateStore back to true, so it wins.
            var result = new List<ParseResultContract>
            {
                ParseCredentials(configParams.Username, configParams.Password),
                ParseControllerUrl(configParams.ControllerUrl, out var identityProviderName),
                IdentityProviderName(identityProviderName),
                ParseAuthenticationCertificate(configParams.AuthenticationCertificatePath, configParams.AuthenticationCertificatePassword),
                ParseLocalComputerCertificate(configParams.LocalComputerCertificateName),
                ParseLogLevel(configParams.LogLevel)
            };
            // Removes the entries for settings that were not supplied, so a contract with nothing
            // set yields an empty list.
            result.RemoveAll(contract => contract == null);
            return result;
        }

        /// <summary>
        /// Always reports success. Profiles and their CA certificates are cleared first, then the
        /// stored controller URL, credentials, certificate name and admin collective profile list.
        /// </summary>
        public GenericContract RemoveConfig()
        {
            RemoveProfiles();
            _configuratorManager.RemoveControllerUrl();
            _configuratorManager.RemoveCredentials();
            _configuratorManager.RemoveAuthenticationCertificateName();
            _configuratorManager.RemoveProfilesControlledByAdminCollectives();

            return new GenericContract
            {
                Success = true,
            };
        }

        /// <summary>
        /// With ignoreAuthenticationParameters true, only the controller URL and provider entries
        /// are returned. Otherwise the credentials and certificate entries follow, giving four
        /// entries.
        /// </summary>
        public StoredConfigurationContract GetConfig(bool ignoreAuthenticationParameters)
        {
            var infoResponses = new List<ConfigurationInformationContract>
            {
                GetControllerUrlResponse(),
                GetProviderResponse()
            };

            if (!ignoreAuthenticationParameters)
            {
                infoResponses.Add(GetCredentialsResponse());
                infoResponses.Add(GetAuthenticationCertificateResponse());
            }

            return new StoredConfigurationContract
            {
                Configs = infoResponses
            };
        }

        public ConfigurationInformationContract GetControllerUrlResponse()
        {
            var infoResponse = new ConfigurationInformationContract
            {
                Identifier = ProfileIdentifier,
                Configured = false,
                Response = "Controller URL is not configured"
            };
            // The selected profile's host takes priority, and the manager's stored URL is only a
            // fallback; in both cases only the host part is reported.
            var controllerUrl = _setup.SelectedProfile?.ControllerUrl?.Url.Host;
            if (string.IsNullOrEmpty(controllerUrl))
            {
                controllerUrl = _configuratorManager.ControllerUrl?.Host;
                if (string.IsNullOrEmpty(controllerUrl))
                {
                    return infoResponse;
                }
            }

            infoResponse.Configured = true;
            infoResponse.Response = $"Controller URL is set to '{controllerUrl}'";
            infoResponse.Value = controllerUrl;
            return infoResponse;
        }

        public ConfigurationInformationContract GetProviderResponse()
        {
            var infoResponse = new ConfigurationInformationContract
            {
                Identifier = ProviderIdentifier,
                Configured = false,
                Response = "Identity provider is not configured"
            };

            // Unlike the controller URL, the provider has no fallback: without a selected profile
            // it reports not configured.
            var providerName = _setup.SelectedProfile?.IdentityProvider?.Name;
            if (string.IsNullOrEmpty(providerName))
            {
                return infoResponse;
            }

            infoResponse.Configured = true;
            infoResponse.Response = $"Identity provider is set to '{providerName}'";
            infoResponse.Value = providerName;
            return infoResponse;
        }

        private ConfigurationInformationContract GetCredentialsResponse()
        {
            var infoResponse = new ConfigurationInformationContract
            {
                Identifier = CredentialsIdentifier,
                Configured = false
            };

            var credentials = _configuratorManager.GetCredentials();
            // No stored credentials, or both values empty, is reported with a message of its own.
            if (credentials == null || (string.IsNullOrEmpty(credentials.Username) && string.IsNullOrEmpty(credentials.Password)))
            {
                infoResponse.Response = "Neither username nor password is configured";
                return infoResponse;
            }

            // Only the case with both values counts as configured, and the password value itself
            // never appears in the response.
            if (!string.IsNullOrEmpty(credentials.Username) && !string.IsNullOrEmpty(credentials.Password))
            {
                infoResponse.Configured = true;
                infoResponse.Response = $"Username is set to '{credentials.Username}' and password exists";
                return infoResponse;
            }

            if (!string.IsNullOrEmpty(credentials.Username) && string.IsNullOrEmpty(credentials.Password))
            {
                infoResponse.Response = $"Username is set to '{credentials.Username}' but no password exists";
                return infoResponse;
            }

            return infoResponse;
        }

        private ConfigurationInformationContract GetAuthenticationCertificateResponse()
        {
            var infoResponse = new ConfigurationInformationContract
            {
                Identifier = AuthenticationCertificateIdentifier,
                Configured = false,
                Response = "Authentication certificate is not configured"
            };

            var certificateName = _configuratorManager.PreferredAuthenticationCertificateName;
            // A stored name alone is not enough: the certificate must also be retrievable through
            // GetAuthenticationCert, or the entry reports not configured.
            if (string.IsNullOrEmpty(certificateName) || _configuratorManager.GetAuthenticationCert() == null)
            {
                return infoResponse;
            }

            infoResponse.Configured = true;
            infoResponse.Value = certificateName;
            infoResponse.Response = $"Authentication certificate with name '{certificateName}' is configured";
            return infoResponse;
        }

        /// <summary>
        /// Returns null when both values are empty, a failure when only one is given, and stores
        /// credentials only when both are present.
        /// </summary>
        private ParseResultContract ParseCredentials(string username, string password)
        {
            var isEmptyUsername = string.IsNullOrEmpty(username);
            var isEmptyPassword = string.IsNullOrEmpty(password);
            if (isEmptyUsername && isEmptyPassword)
            {
                Log.Debug("Username and password missing");
                return null;
            }
            if (isEmptyUsername || isEmptyPassword)
            {
                return new ParseResultContract
                {
                    Success = false,
                    Response = "Both username and password parameter are required to set credentials"
                };
            }

            var credentials = new Credentials(username, password);
            _configuratorManager.StoreCredentials(credentials);
            return new ParseResultContract
            {
                Success = true,
                Response = $"Credentials for username '{username}' set"
            };
        }

        /// <summary>
        /// Removes each Setup profile together with the CA certificate stored under its controller
        /// host; the host passed is null for a profile with no controller URL.
        /// </summary>
        private void RemoveProfiles()
        {
            foreach (var profile in _setup.Profiles)
            {
                _setup.RemoveProfile(profile);
                _configuratorManager.RemoveCaCert(profile.ControllerUrl?.Url.Host);
            }
        }

        private ParseResultContract ParseControllerUrl(string controllerUrl, out string identityProviderName)
        {
            // Set before any return so the out value is always defined; a null here makes
            // IdentityProviderName return null.
            identityProviderName = null;
            if (string.IsNullOrEmpty(controllerUrl))
            {
                Log.Debug("Controller URL missing");
                return null;
            }
            try
            {
#pragma warning disable CA2000 // UrlConfigContract does not own the uri
                // Besides the validated Uri, this yields urlConfig, whose IdentityProviderName is
                // handed back to the caller.
                var url = UrlFormatter.ValidateControllerUrl(controllerUrl, null, out UrlConfigContract urlConfig);
#pragma warning restore CA2000

                // Profiles are cleared only after validation succeeds, so a rejected URL leaves
                // the current setup in place.
                RemoveProfiles();

                identityProviderName = urlConfig.IdentityProviderName;
                // The raw input string is stored, while the response reports the host of the
                // validated url.
                _configuratorManager.ControllerUrl = new Uri(controllerUrl);
                return new ParseResultContract
                {
                    Success = true,
                    Response = $"Controller URL is set to '{url.Host}'"
                };
            }
            catch (UrlException e)
            {
                // A UrlException becomes a failure result carrying its message, and
                // identityProviderName stays null.
                return new ParseResultContract
                {
                    Success = false,
                    Response = e.Message
                };
            }
        }

        /// <summary>
        /// Only reports the name that came from the controller URL step; nothing is stored here.
        /// </summary>
        private ParseResultContract IdentityProviderName(string identityProviderName)
        {
            if (string.IsNullOrEmpty(identityProviderName))
            {
                Log.Debug("Identity Provider Name missing");
                return null;
            }
            return new ParseResultContract
            {
                Success = true,
                Response = $"Identity Provider is set to '{identityProviderName}'"
            };
        }

        private ParseResultContract ParseAuthenticationCertificate(string authenticationCertificatePath, string authenticationCertificatePassword)
        {
            if (string.IsNullOrEmpty(authenticationCertificatePath))
            {
                Log.Debug("Authentication certificate path missing");
                return null;
            }
            // A path that does not exist fails before any store call is made.
            if (!File.Exists(authenticationCertificatePath))
            {
                return new ParseResultContract
                {
                    Success = false,
                    Response = $"Could not locate certificate for path '{authenticationCertificatePath}'"
                };
            }
            try
            {
                // On success, the name returned by the store call becomes the preferred
                // certificate and the local computer store flag is cleared. A
                // CryptographicException from the store call becomes a failure result instead.
                var certificateName = _configuratorManager.StoreAuthenticationCert(authenticationCertificatePath, authenticationCertificatePassword);
                _configuratorManager.PreferredAuthenticationCertificateName = certificateName;
                _configuratorManager.UseLocalComputerCertificateStore = false;
                return new ParseResultContract
                {
                    Success = true,
                    Response = $"Authentication certificate is set to '{certificateName}'"
                };
            }
            catch (CryptographicException e)
            {
                Log.Warn("Failed to store Authentication certificate.");
                return new ParseResultContract
                {
                    Success = false,
                    Response = $"Certificate is invalid: {e.Message}"
                };
            }
        }

        private ParseResultContract ParseLocalComputerCertificate(string localComputerCertificateName)
        {
            if (string.IsNullOrEmpty(localComputerCertificateName))
            {
                Log.Debug("Local Machine certificate name is missing");
                return null;
            }
            var certificates = _configuratorManager.GetLocalComputerCertificates();
            // Names are matched case-insensitively under the current culture. On a miss, the
            // failure message lists every available certificate, each in brackets.
            if (!certificates.Exists(cert => string.Equals(cert.Name, localComputerCertificateName, StringComparison.CurrentCultureIgnoreCase)))
            {
                return new ParseResultContract
                {
                    Success = false,
                    Response = $"Authentication certificate '{localComputerCertificateName}' could not be found in local computer certificate store. Certificates available for authentication: {string.Join(", ", certificates.Select(cert => $"[{cert}]"))}"
                };
            }
            // Sets the opposite flag to ParseAuthenticationCertificate while reusing the same
            // preferred-name setting.
            _configuratorManager.UseLocalComputerCertificateStore = true;
            _configuratorManager.PreferredAuthenticationCertificateName = localComputerCertificateName;
            return new ParseResultContract
            {
                Success = true,
                Response = $"Authentication certificate is set to '{localComputerCertificateName}' in local computer certificate store"
            };
        }

        /// <summary>
        /// Static because it only changes the global Log.Level; a null value leaves the level
        /// unchanged.
        /// </summary>
        private static ParseResultContract ParseLogLevel(LogLevel? logLevel)
        {
            if (!logLevel.HasValue)
            {
                Log.Debug("LogLevel missing");
                return null;
            }
            Log.Level = logLevel.Value;
            return new ParseResultContract
            {
                Success = true,
                Response = $"Log level is set to '{logLevel}'."
            };
        }
    }
}
