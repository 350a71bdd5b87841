/*
 * Orders and picks certificates using a list of priority rules. A rule matches a certificate when
 * its Type is "Template" or "Issuer" and its Value equals that field of the certificate.
 * SortCertificates puts matching certificates first, grouped in rule order and by earliest ValidTo
 * within each rule. It flags them HasPriority and then appends all the others in their original
 * order. GetFirstPrioritizedCertificate returns the first certificate in list order that matches
 * the earliest rule with any match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Tokens
{
    public static class SecureCertificatePriorityExtensions
    {
        public static List<SecureCertificate> SortCertificates(this List<SecureCertificate> certificates, List<CertificatePrioritiesContract> certificatePriorities)
        {
            var priorityList = new List<SecureCertificate>();
            var sortedList = new List<SecureCertificate>();

            certificatePriorities.ForEach(certificatePriority =>
            {
                // Each rule adds its matches sorted by ValidTo ascending, so the certificate that
                // expires soonest comes first within that rule's group.
                priorityList.AddRange(
                    certificates.FindAll(certificate => certificate.IsPrioritized(certificatePriority))
                        .OrderBy(certificate=> certificate.ValidTo));
            });

            // Mutates the caller's certificate objects, and never sets HasPriority back to false
            // on certificates that do not match.
            priorityList.ForEach(priorityCertificate => priorityCertificate.HasPriority = true);

            sortedList.AddRange(priorityList);
            // Certificates that are not prioritized are found by Id and keep their input order.
            // For example, take certificates A (issuer X), B (template T) and C (no match) with
            // rules [Template T, Issuer X]: the result is [B, A, C].
            sortedList.AddRange(certificates.FindAll(certificate => !priorityList.Exists(priorityCertificate => priorityCertificate.Id == certificate.Id)));

            // Returns a new list; the input list keeps its order.
            return sortedList.ToList();
        }

        public static SecureCertificate GetFirstPrioritizedCertificate(this List<SecureCertificate> certificates, IEnumerable<CertificatePrioritiesContract> certificatePriorities)
        {
            // Rule order wins over list order: a certificate later in the list that matches the
            // first rule beats an earlier one that matches only the second rule.
            foreach(var certificatePriority in certificatePriorities)
            {
                var prioritizedCert = certificates.Find(certificate => certificate.IsPrioritized(certificatePriority));

                if (prioritizedCert != null)
                {
                    return prioritizedCert;
                }
            }
            return null;
        }

        private static bool IsPrioritized(this SecureCertificate secureCertificate, CertificatePrioritiesContract certificatePriority)
        {
            // A null rule or any other Type value matches nothing, and Value is compared
            // case-sensitively and ordinally.
            return certificatePriority?.Type switch
            {
                "Template" => certificatePriority.Value == secureCertificate.Template,
                "Issuer" => certificatePriority.Value == secureCertificate.Issuer,
                _ => false
            };
        }
    }
}
