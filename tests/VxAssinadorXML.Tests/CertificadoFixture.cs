/*
 * Builds two throwaway self-signed RSA certificates, one keeping its private key and one without
 * it, and adds both to the current user's "MY" store so the signing tests can find them by
 * subject. Subjects end in a fresh GUID, so each run gets names no other certificate shares. xUnit
 * creates the fixture once for the "Certificado" collection, and Dispose removes both certificates
 * from the same store afterwards.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace VxAssinadorLibrary.Tests
{
    /// <summary>
    /// Coloca no repositório "MY" do usuário um certificado de teste com chave privada e outro sem ela, e os remove ao final.
    /// </summary>
    public class CertificadoFixture : IDisposable
    {
        public string Subject { get; } = "CN=VxAssinadorTeste-" + Guid.NewGuid().ToString("N");
        public string SubjectSemChave { get; } = "CN=VxAssinadorSemChave-" + Guid.NewGuid().ToString("N");

        private readonly X509Certificate2 certificado, certificadoSemChave;

        public CertificadoFixture()
        {
            certificado = CriaCertificado(Subject);
            // RawData holds only the public certificate, so reloading from it drops the private
            // key; tests use this one to make signing fail after lookup succeeds.
            certificadoSemChave = X509CertificateLoader.LoadCertificate(CriaCertificado(SubjectSemChave).RawData);

            using (var store = new X509Store("MY", StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(certificado);
                store.Add(certificadoSemChave);
            }
        }

        private static X509Certificate2 CriaCertificado(string subject)
        {
            using (var rsa = RSA.Create(2048))
            {
                var req = new CertificateRequest(subject, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                // The validity window runs from one day before to one day after now, so the
                // certificate is current during the test run.
                return req.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            }
        }

        public void Dispose()
        {
            using (var store = new X509Store("MY", StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Remove(certificado);
                store.Remove(certificadoSemChave);
            }
        }
    }

    /// <summary>
    /// Test classes tagged [Collection("Certificado")] share this single fixture instance.
    /// </summary>
    [CollectionDefinition("Certificado")]
    public class CertificadoCollection : ICollectionFixture<CertificadoFixture>
    {
    }
}
