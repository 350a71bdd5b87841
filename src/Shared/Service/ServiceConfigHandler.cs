/*
 * Builds status replies for service clients from a StatusProvider, leaving the connection text,
 * last error, suspension and reload to subclasses. GetStatus combines the subclass's status and
 * error with per-site details and entitlement names. The site details are added only when details
 * are wanted and the connection is up. A note is also added when profile configuration is
 * controlled by an admin collective.
 */
using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Tokens;
using Shared.Extensions;
using Shared.Service.Configurator.Contracts;
using Shared.Service.Interfaces;

namespace Shared.Service
{
    public abstract class ServiceConfigHandler : IServiceConfigHandler
    {
        private readonly StatusProvider _statusProvider;
        public abstract bool Suspended { get; }
        public abstract void Reload();
        protected abstract string GetConnectionStatus();
        protected abstract string GetError();

        protected ServiceConfigHandler(StatusProvider statusProvider)
        {
            _statusProvider = statusProvider;
        }

        public StatusResponseContract GetStatus(StatusContract statusContract)
        {
            var response = new StatusResponseContract
            {
                Status = GetConnectionStatus()
            };
            var error = GetError();
            if (!string.IsNullOrEmpty(error))
            {
                response.Errors = new List<string> { error };
            }

            // A null statusContract counts as wanting details. Site details are filled only while
            // connected, and an empty site list then adds an error to Errors, creating the list if
            // needed.
            if ((statusContract?.ShowDetails ?? true) && _statusProvider.ConnectionStatus.IsConnected())
            {
                response.SiteDetails = GetSiteDetails();
                if (!response.SiteDetails.Any())
                {
                    response.Errors ??= new List<string>();
                    response.Errors.Add("Not connected to any sites");
                }
            }

            if (TryGetExtraInformation(out var infos))
            {
                response.ExtraInformation = infos;
            }
            return response;
        }

        private List<SiteDetails> GetSiteDetails()
        {
            // A null site list from the session handler is treated as empty, which leads to the
            // "Not connected to any sites" error.
            return (_statusProvider.SessionDetailsHandler.Sites ?? new List<Shared.Client.Vpn.Site>()).Select(site => new SiteDetails
            {
                Name = site.Name,
                Gateway = site.Gateway,
                Connected = site.Connected,
                Entitlements = GetEntitlements(site.Name)
            }).ToList();
        }

        /// <summary>
        /// An empty site name matches every entitlement entry, so a site without a name lists all
        /// entitlements.
        /// </summary>
        private List<string> GetEntitlements(string siteName)
        {
            return _statusProvider.SessionDetailsHandler.SiteEntitlements
                .Where(p => string.IsNullOrEmpty(siteName) || p.Name == siteName)
                .SelectMany(siteEntitlement => siteEntitlement.Entitlements.Select(entitlement => entitlement.Name)).ToList();
        }

        private bool TryGetExtraInformation(out List<string> infos)
        {
            infos = new List<string>();

            var profilesControlled = _statusProvider.ProfilesControlledByAdminCollectives;
            // Applies when some profiles are admin-controlled and either no collective is current
            // or the current one is among them, compared case-insensitively.
            if (profilesControlled.Any() && (_statusProvider.CurrentCollective == null || profilesControlled.CaseInsensitiveContains(_statusProvider.CurrentCollective)))
            {
                infos.Add("Client profile configuration is controlled by Collective. Please use reload service command to re-claim control.");
            }
            // ExtraInformation stays unset unless a note was added.
            return infos.Any();
        }
    }
}
