/*
 * Exposes configuration management over JSON-RPC: callers read, replace or remove the stored
 * configuration, ask for a reload, and query status. Parsing and storage go to the
 * ConfigureParser, while reload, suspension state and status come from the IServiceConfigHandler.
 * Every call that changes configuration or asks for a reload ends in ReloadService, which reloads
 * the handler and then calls the subclass's Logout. While the handler reports Suspended, responses
 * carry a notice that changes take effect only after resume.
 */
using System.Linq;
using Shared.Debug;
using Shared.Service.Configurator;
using Shared.Service.Configurator.Contracts;
using Shared.Service.Interfaces;
using Shared.Utility.Json;
using StreamJsonRpc;

namespace Shared.Service
{
    public abstract class ConfiguratorJsonRpcService
    {
        /// <summary>
        /// Shared by the remove, send and reload responses so a suspended client reports the same
        /// notice in each.
        /// </summary>
        private const string SuspendedMessage = "Client is suspended due to Full Client currently running. " +
                                                "Changes will apply when the headless client resumes.";

        private readonly ConfigureParser _configureParser;
        private readonly IServiceConfigHandler _configHandler;
        /// <summary>
        /// Subclasses set this; it is passed to the parser when building the get-config response.
        /// </summary>
        protected bool IgnoreAuthenticationParameters = false;
        
        [JsonRpcMethod("logout")]
        protected abstract void Logout();

        protected ConfiguratorJsonRpcService(ConfigureParser configureParser, IServiceConfigHandler configHandler)
        {
            _configureParser = configureParser;
            _configHandler = configHandler;
        }
        
        [JsonRpcMethod("get-config")]
        public StoredConfigurationContract GetConfig()
        {
            Log.Info("Received get config request");
            return _configureParser.GetConfig(IgnoreAuthenticationParameters);
        }
        
        [JsonRpcMethod("remove-config")]
        public GenericContract RemoveConfig()
        {
            Log.Info("Received request to remove config");
            var response = _configureParser.RemoveConfig();
            if (_configHandler.Suspended)
            {
                // Replaces whatever message the parser put in the response.
                response.Message = SuspendedMessage;
            }
            ReloadService();
            return response;
        }

        [JsonRpcMethod("send-config", UseSingleObjectParameterDeserialization = true)]
        public ConfigurationResponseContract SendConfig(ConfigurationContract config)
        {
            // Only the first quarter of the link is logged: a 40-character link shows its first 10
            // characters followed by "...". The full value is restored right after logging so the
            // parser receives it intact.
            var profileLink = config.ProfileLink;
            if (profileLink != null)
            {
                // Make sure profilelink's value is not printed
                config.ProfileLink = profileLink.Substring(0, profileLink.Length / 4) + "...";
            }

            Log.Info($"Received requested configuration '{config.ToJson()}'");
            config.ProfileLink = profileLink;

            var parseResults = _configureParser.ParseConfigureParams(config);
        
            // The reload runs even when every parameter failed to parse.
            ReloadService();
        
            // Overall success is true if at least one parameter parsed; an empty result list gives
            // false.
            var success = parseResults.Any(result => result.Success);
            // One success parameter is enough - client will try to authenticate and handle UI notification accordingly
            if (success)
            {
                parseResults.Add(new()
                {
                    Success = true,
                    Response = "The client is going to apply the new configuration. Check client status to see the result."
                });
            }
            if (_configHandler.Suspended)
            {
                parseResults.Add(new()
                {
                    Success = true,
                    Response = SuspendedMessage
                });
            }
            return new ConfigurationResponseContract
            {
                Success = success, Results = parseResults
            };
        }
        
        [JsonRpcMethod("request-reload")]
        public GenericContract RequestReload()
        {
            Log.Info("Received reload request");
            ReloadService();
            return new GenericContract
            {
                Success = true,
                Message = _configHandler.Suspended ? SuspendedMessage : null
            };
        }
        
        private void ReloadService()
        {
            _configHandler.Reload();
            Logout();
        }
        
        [JsonRpcMethod("get-status")]
        public StatusResponseContract GetStatus()
        {
            // Shares the RPC name with the overload below; passing null asks the handler for
            // status without a request contract.
            return _configHandler.GetStatus(null);
        }
        
        [JsonRpcMethod("get-status", UseSingleObjectParameterDeserialization = true)]
        public StatusResponseContract GetStatus(StatusContract statusContract)
        {
            Log.Debug($"Received requested status '{statusContract?.ToJson()}'");
            return _configHandler.GetStatus(statusContract);
        }
    }
}
