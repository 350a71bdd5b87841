/*
 * Callback type receiving a site id as a string.
 */
using System;

namespace Shared.Client.Logic.Provider.Interfaces
{
    public delegate void VpndConnectedDelegate(String siteId);
}
