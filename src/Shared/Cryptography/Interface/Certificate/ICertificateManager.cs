/*
 * Splits certificate handling into read, store and remove interfaces, combined in a manager that
 * can also wipe. Entries are addressed by alias, with separate methods for raw certificates and
 * P12 blobs. The read side can also search the local computer store when asked.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace Shared.Cryptography.Interface.Certificate
{
    public interface ICertificateManager : IReadCertificate, IStoreCertificate, IRemoveCertificate
    {
        void Wipe();
    }

    public interface IReadCertificate
    {
        byte[] GetCertificate(String alias, bool useLocalComputer = false);

        byte[] GetP12(string alias);

        List<X509Certificate2> FindAuthenticationCertificates(bool useLocalComputer = false);
    }

    public interface IRemoveCertificate
    {
        void RemoveCertificate(String alias);
    }

    public interface IStoreCertificate
    {
        void StoreCertificate(String alias, byte[] certificate);

        void StoreP12(String alias, byte[] p12);

        /// <summary>
        /// Unlike the other store methods, this one takes a password, has no alias parameter, and
        /// returns a string.
        /// </summary>
        string StoreAuthenticationP12(byte[] p12, String password);
    }
}
