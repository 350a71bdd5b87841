/*
 * Describes a client certificate: its name, thumbprint Id, issuer, validity window, template,
 * purpose and priority flag. Signing, DER export, smart-card queries and PIN storage are forwarded
 * to the ISignableSecureCertificate given to the constructor. With the parameterless constructor
 * that backend is null. The PIN methods then return null or do nothing, but
 * GetSmartCardProperties, SignData and FetchDer need the backend. Signing without a PIN records
 * whether the backend reported that a PIN is needed, and RequiresPin exposes that same flag.
 */
using System;
using System.Security;
using System.Text;
using System.Text.Json.Serialization;

namespace Shared.Client.Tokens
{
    public class SecureCertificate
    {
        private readonly ISignableSecureCertificate _signableSecureCertificate;

        /// <summary>
        /// A single field backs both RequiresPin and the out argument in SignData, so a signing
        /// attempt without a PIN updates the property directly.
        /// </summary>
        private bool _requiresPin;

        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("id")]
        public string Id { get; set; }
        public string Issuer { get; set; }
        public string SubjectAlternativeName { get; set; }
        public SecureCertificatePurpose Purpose { get; set; }
        public bool HardwarePin { get; set; }

        public DateTime ValidFrom { get; set; }

        public DateTime ValidTo { get; set; }

        public string Template { get; set; }

        /// <summary>
        /// Set to true by SecureCertificatePriorityExtensions.SortCertificates for certificates
        /// that match a priority rule; nothing shown here clears it.
        /// </summary>
        public bool HasPriority { get; set; }


        [JsonPropertyName("requiresPin")]
        public bool RequiresPin { get => _requiresPin; set => _requiresPin = value; }

        public SecureCertificate() { }

        public SecureCertificate(ISignableSecureCertificate signableSecureCertificate)
        {
            _signableSecureCertificate = signableSecureCertificate;
        }

        public SmartCardProperties GetSmartCardProperties()
        {
            return _signableSecureCertificate.GetSmartCardProperties(this);
        }

        /// <summary>
        /// This function is for signing utc and DER by using hardware certificates
        /// </summary>
        public byte[] SignData(byte[] data, SecureString pin = null)
        {
            // Signing with a PIN leaves _requiresPin unchanged; only the PIN-less path overwrites
            // it with the backend's answer.
            return pin != null
                ? _signableSecureCertificate.SignSecureCertificateDataUsingPin(this, data, pin)
                : _signableSecureCertificate.SignSecureCertificateData(this, data, out _requiresPin);
        }

        /// <summary>
        /// Fetch the DER for this particular certificate.
        /// </summary>

        public byte[] FetchDer()
        {
            return _signableSecureCertificate.FetchSecureCertificateDer(this);
        }


        /// <summary>
        /// Get the current time in UTC. Using the round-trip ("o") format for maximum
        /// precision.
        /// </summary>
        /// <returns>
        /// The current time (utc) in round-trip format.
        /// </returns>

        public static byte[] GetUtcTime()
        {
            // The "o" format on a UTC DateTime yields seven fractional-second digits and a
            // trailing "Z"; the text is returned as UTF-8 bytes, ready to be passed to SignData.
            return Encoding.UTF8.GetBytes(DateTime.UtcNow.ToString("o"));
        }

        public override string ToString()
        {
            // Prints Id labelled as the thumbprint, the same value that keys the PIN store below.
            return $"{nameof(Name)}: {Name}, Thumbprint: {Id}";
        }

        public SecureString FetchCertificatePin()
        {
            // The PIN store is keyed by Id; without a backend this returns null.
            return _signableSecureCertificate?.FetchCertificatePin(Id);
        }

        public void StoreCertificatePin(SecureString pin)
        {
            _signableSecureCertificate?.StoreCertificatePin(Id, pin);
        }

        public void RemoveCertificatePin()
        {
            _signableSecureCertificate?.RemoveCertificatePin(Id);
        }
    }
}
