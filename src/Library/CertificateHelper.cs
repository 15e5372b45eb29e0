/*
 * Lists the current user's personal certificates that have a private key. By default it keeps only
 * valid certificates marked for non-repudiation, and it also drops any certificate whose issuer
 * name contains "localhost".
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace Esigner.Library;

public static class CertificateHelper
{
    public static X509Certificate2Collection GetCertificates(bool allowAllCertificate = false)
    {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.OpenExistingOnly);

        X509Certificate2Collection cs;

        if (!allowAllCertificate)
        {
            cs = store.Certificates.Find(X509FindType.FindByKeyUsage, X509KeyUsageFlags.NonRepudiation,
                true);
        }
        else
        {
            cs = store.Certificates;
        }

        // Walks backward so that RemoveAt does not shift the indexes still to be visited.
        for (var i = cs.Count - 1; i >= 0; i--)
        {
            if (!cs[i].HasPrivateKey || cs[i].Issuer.Contains("localhost")) cs.RemoveAt(i);
        }

        return cs;
    }
}
