/*
 * Describes an operating system for JSON output with lowercase property names. Equality is by
 * value over name, family, version, type, platform and hostname, using ordinal, case-sensitive
 * string comparison. Parent takes part in neither Equals nor GetHashCode, so two instances that
 * differ only in Parent are equal and hash the same.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.DeviceClaims
{
    public class Os
    {
        [JsonPropertyName("name")]
        public string Name { get; protected set; }
        [JsonPropertyName("family")]
        public string Family { get; protected set; }
        [JsonPropertyName("version")]
        public string Version { get; protected set; }
        [JsonPropertyName("type")]
        public string Type { get; protected set; }
        [JsonPropertyName("platform")]
        public string Platform { get; protected set; }
        [JsonPropertyName("hostname")]
        public string Hostname { get; protected set; }
        /// <summary>
        /// WhenWritingDefault drops the property from the output when it holds null, which is the
        /// default for a string.
        /// </summary>
        [JsonPropertyName("parent")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public string Parent { get; protected set; }

        public Os()
        {
        }

        public Os(string name, string family, string version, string type, string platform, string hostname,
            string parent = null)
        {
            Name = name;
            Family = family;
            Version = version;
            Type = type;
            Platform = platform;
            Hostname = hostname;
            Parent = parent;
        }

        /// <summary>
        /// null and objects that are not Os are unequal; the typed overload below assumes a
        /// non-null argument.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (obj is Os other)
            {
                return Equals(other);
            }
            return false;
        }

        private bool Equals(Os other)
        {
            return string.Equals(Name, other.Name) &&
                   string.Equals(Family, other.Family) &&
                   string.Equals(Version, other.Version) &&
                   string.Equals(Type, other.Type) &&
                   string.Equals(Platform, other.Platform) &&
                   string.Equals(Hostname, other.Hostname);
        }

        public override int GetHashCode()
        {
            // unchecked lets the multiply-and-xor chain wrap on overflow. Each null field
            // contributes 0, so an instance with every field null hashes to 0.
            unchecked
            {
                var hashCode = (Name != null ? Name.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Family != null ? Family.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Version != null ? Version.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Type != null ? Type.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Platform != null ? Platform.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Hostname != null ? Hostname.GetHashCode() : 0);
                return hashCode;
            }
        }
    }
}
