/*
 * Names the kind of a client app remedy by its type string and maps unrecognized strings to
 * Unknown. Every property read creates a new instance, so kinds must be compared with Equals,
 * which compares the strings. == is not overloaded and compares references.
 */
using System;
using Shared.Client.Logic.Components.ClientApps.Types;

namespace Shared.Client.Logic.Components.ClientApps.Remedies
{
    public class RemedyType
    {
        private RemedyType(string value)
        {
            Value = value;
        }

        private string Value { get; }
        public static RemedyType DisplayMessage { get => new("DisplayMessage"); }
        public static RemedyType Otp { get => new("OtpAuthentication"); }
        public static RemedyType Password { get => new("PasswordAuthentication"); }
        public static RemedyType Reason { get => new("Reason"); }
        private static RemedyType Unknown { get => new("Unknown"); }

        public bool IsDisplayMessage()
        {
            return Value == DisplayMessage.Value;
        }

        public static RemedyType GetRemedyType(ClientAppRemedy appRemedy)
        {
            return GetRemedyType(appRemedy.Type);
        }

        public static RemedyType GetRemedyType(string type)
        {
            // Matching is exact and case-sensitive: "Reason" gives Reason, while "reason" gives
            // Unknown.
            return type switch
            {
                "DisplayMessage" => DisplayMessage,
                "OtpAuthentication" => Otp,
                "Reason" => Reason,
                "PasswordAuthentication" => Password,
                _ => Unknown,
            };
        }

        public override bool Equals(object obj)
        {
            return (obj as RemedyType)?.Value == Value;
        }

        public override int GetHashCode()
        {
            // Matches Equals, so instances with equal strings work as the same dictionary key.
            return Value != null ? Value.GetHashCode() : 0;
        }
    }
}
