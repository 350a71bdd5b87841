/*
 * Holds a mutable set of device claims keyed by claim name in a concurrent dictionary.
 * TokenParser.CreateDeviceClaimsToken later copies this dictionary and encodes it. Claims are
 * added, overwritten or removed one key at a time. Reason claims are grouped into one nested
 * string dictionary stored under the "reason" key. Equality compares claim contents, and the hash
 * code uses only the claim count.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using Shared.Extensions;

namespace Shared.Client.Tokens
{
    public class DeviceClaimsToken
    {
        private const string ReasonNamespaceName = "reason";
        
        /// <summary>
        /// The plain property list. Stored as a Dictionary as this is stored in a
        /// json dictionary and does not really need to be a type object at this
        /// stage.
        /// </summary>
        public ConcurrentDictionary<string, object> Plain { get; }

        public DeviceClaimsToken()
        {
            Plain = new ConcurrentDictionary<string, object>();
        }
        
        public DeviceClaimsToken(Dictionary<string, object> plain)
        {
            // Copies the given entries into a new concurrent dictionary, so later changes to the
            // caller's dictionary do not show up here; a null argument makes the constructor
            // throw.
            Plain = new ConcurrentDictionary<string, object>(plain);
        }

        public void AddClaim(string claim, object value)
        {
            // The indexer inserts or overwrites, so adding an existing claim name replaces its
            // value (last write wins); AddClaims relies on this for duplicate keys.
            Plain[claim] = value;
        }

        public void AddClaims(Dictionary<string, object> claims)
        {
            foreach (var entry in claims)
            {
                AddClaim(entry.Key, entry.Value);
            }
        }

        public void AddReasonClaim(string claimSuffix, string value)
        {
            Debug.Log.Info($"Reason for '{claimSuffix}' has been entered.");
            
            // A missing "reason" entry, or one holding any other type (for example a
            // Dictionary<string, object>), is replaced by an empty string dictionary, and the
            // earlier value at that key is dropped.
            if (!Plain.ContainsKey(ReasonNamespaceName) || Plain[ReasonNamespaceName] as Dictionary<string, string> == null)
            {
                Plain[ReasonNamespaceName] = new Dictionary<string, string>();
            }

            var reasons = (Dictionary<string, string>)Plain[ReasonNamespaceName];
            // Overwrites an earlier reason with the same suffix.
            reasons[claimSuffix] = value;
        }
        
        public void RemoveClaim(string claimName)
        {
            // Removing a claim that is not present does nothing.
            Plain.Remove(claimName, out _);
        }

        public override string ToString()
        {
            return $"[DeviceClaimsToken: Plain={Plain.ToArrayString()}]";
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            return obj is DeviceClaimsToken other && Equals(other);
        }

        protected bool Equals(DeviceClaimsToken other)
        {
            return other.Plain.ContentEquals(Plain);
        }

        public override int GetHashCode()
        {
            // Uses the claim count as the hash, so two tokens with equal contents always hash
            // alike. For example, every token holding three claims gets the hash 3.
            return Plain?.Count ?? 0;
        }
    }
}
