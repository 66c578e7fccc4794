/*
 * Calls each public signing method of VxAssinadorXML on small fixed XML documents and checks the
 * result by reparsing it and verifying the XML-DSig signature with SignedXml. The certificate
 * subjects come from the shared CertificadoFixture, so the methods look them up in the user's "MY"
 * store. Paths are given unprefixed, with an "ns:" prefix, or with the document's own prefix, to
 * exercise how each method resolves namespaces. The theory runs all four methods through Assina
 * and checks that each failure surfaces as the library's own exception type.
 */
using System;
using System.Security.Cryptography.Xml;
using System.Xml;
using VxAssinadorLibrary.Exceptions;
using Xunit;

namespace VxAssinadorLibrary.Tests
{
    /// <summary>
    /// Testes das chamadas públicas do VxAssinadorXML com um certificado de teste no repositório "MY".
    /// </summary>
    [Collection("Certificado")]
    public class VxAssinadorXMLTests
    {
        /// <summary>
        /// Default namespace of XmlAbrasf and the namespace argument given to AssinaXmlNamespace.
        /// </summary>
        private const string NsAbrasf = "http://www.abrasf.org.br/nfse.xsd";

        /// <summary>
        /// Because the root declares a default namespace, every element is in NsAbrasf, so
        /// unprefixed XPath steps do not match them directly; Ids L1 and R1 are the signing
        /// targets.
        /// </summary>
        private const string XmlAbrasf =
            "<EnviarLoteRpsEnvio xmlns=\"" + NsAbrasf + "\"><LoteRps Id=\"L1\"><NumeroLote>1</NumeroLote>" +
            "<ListaRps><Rps><InfRps Id=\"R1\"><Numero>1</Numero></InfRps></Rps></ListaRps></LoteRps></EnviarLoteRpsEnvio>";

        /// <summary>
        /// Elements sit in urn:teste under prefix p with no default namespace.
        /// </summary>
        private const string XmlPrefixado = "<p:Pedido xmlns:p=\"urn:teste\"><p:Dados Id=\"D1\"><p:Valor>10</p:Valor></p:Dados></p:Pedido>";

        private const string PathRps = "/EnviarLoteRpsEnvio/LoteRps/ListaRps/Rps";
        private const string PathInfRps = PathRps + "/InfRps";
        /// <summary>
        /// Prefixed forms of the paths, passed unchanged to AssinaXmlSemInserirNameSpace and to
        /// every method in the error theory.
        /// </summary>
        private const string PathNsRps = "/ns:EnviarLoteRpsEnvio/ns:LoteRps/ns:ListaRps/ns:Rps";
        private const string PathNsInfRps = PathNsRps + "/ns:InfRps";

        private readonly CertificadoFixture fixture;
        private readonly VxAssinadorXML assinador = new VxAssinadorXML();

        public VxAssinadorXMLTests(CertificadoFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Confere que há uma só assinatura, última filha da tag pai, com a referência ao Id e válida.
        /// </summary>
        private static void VerificaAssinatura(string xmlAssinado, string tagPai, string id)
        {
            var doc = new XmlDocument();
            // Keeping whitespace leaves the signed text unchanged, so the digests computed at
            // signing still match during CheckSignature.
            doc.PreserveWhitespace = true;
            doc.LoadXml(xmlAssinado);

            // Searching the whole document by DSig namespace also catches a duplicated or
            // misplaced Signature element.
            XmlNodeList assinaturas = doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
            Assert.Equal(1, assinaturas.Count);
            var assinatura = (XmlElement)assinaturas[0];
            Assert.Equal(tagPai, assinatura.ParentNode.LocalName);
            Assert.Same(assinatura, assinatura.ParentNode.LastChild);

            var sx = new SignedXml(doc);
            sx.LoadXml(assinatura);
            // Only the first reference is checked; for id "R1" it must be "#R1".
            Assert.Equal("#" + id, ((Reference)sx.SignedInfo.References[0]).Uri);
            // Without an argument, CheckSignature takes the key from the signature's KeyInfo, so
            // this passes only if the signer embedded it.
            Assert.True(sx.CheckSignature());
        }

        private string Assina(string metodo, string xml, string pai, string tag, string subject)
        {
            switch (metodo)
            {
                case "AssinaXml": return assinador.AssinaXml(xml, pai, tag, subject);
                case "AssinaXmlSemInserirNameSpace": return assinador.AssinaXmlSemInserirNameSpace(xml, pai, tag, subject);
                case "AssinaXmlAntigo": return assinador.AssinaXmlAntigo(xml, pai, tag, subject);
                // Any other name, including "AssinaXmlNamespace", signs with NsAbrasf as the
                // namespace.
                default: return assinador.AssinaXmlNamespace(xml, pai, tag, subject, NsAbrasf);
            }
        }

        [Fact]
        public void ListaCertificadosTrazOSubjectDoCertificado()
        {
            Assert.Contains(fixture.Subject, assinador.ListaCertificados());
        }

        [Fact]
        public void AssinaXmlInsereONamespacePadraoNosPaths()
        {
            // Unprefixed paths on the default-namespace document are expected to sign Rps/InfRps
            // (Id R1).
            VerificaAssinatura(assinador.AssinaXml(XmlAbrasf, PathRps, PathInfRps, fixture.Subject), "Rps", "R1");
        }

        [Fact]
        public void AssinaXmlSemInserirNameSpaceUsaOsPathsComoVieram()
        {
            VerificaAssinatura(assinador.AssinaXmlSemInserirNameSpace(XmlAbrasf, PathNsRps, PathNsInfRps, fixture.Subject), "Rps", "R1");
        }

        [Fact]
        public void AssinaXmlAntigoUsaOPrefixoDaRaiz()
        {
            VerificaAssinatura(assinador.AssinaXmlAntigo(XmlPrefixado, "/Pedido", "/Pedido/Dados", fixture.Subject), "Pedido", "D1");
        }

        [Fact]
        public void AssinaXmlNamespaceAssinaOLote()
        {
            string path = "/EnviarLoteRpsEnvio/LoteRps";
            VerificaAssinatura(assinador.AssinaXmlNamespace(XmlAbrasf, path, path, fixture.Subject, NsAbrasf), "LoteRps", "L1");

            // A raiz não tem namespace; o lote está no namespace passado.
            string xmlLoteNoNamespace = "<Envio><LoteRps xmlns=\"" + NsAbrasf + "\" Id=\"L2\"><NumeroLote>2</NumeroLote></LoteRps></Envio>";
            // Relative "./LoteRps" path, where the root has no namespace but LoteRps is in
            // NsAbrasf.
            VerificaAssinatura(assinador.AssinaXmlNamespace(xmlLoteNoNamespace, "./LoteRps", "./LoteRps", fixture.Subject, NsAbrasf), "LoteRps", "L2");
        }

        [Fact]
        public void PathJaPrefixadoAindaAssina()
        {
            // The first step is already prefixed and the rest are not; signing must still succeed.
            VerificaAssinatura(assinador.AssinaXml(XmlAbrasf, "/ns:EnviarLoteRpsEnvio/LoteRps/ListaRps/Rps", PathInfRps, fixture.Subject), "Rps", "R1");
            VerificaAssinatura(assinador.AssinaXmlAntigo(XmlPrefixado, "/p:Pedido", "/p:Pedido/p:Dados", fixture.Subject), "Pedido", "D1");
        }

        [Theory]
        [InlineData("AssinaXml")]
        [InlineData("AssinaXmlSemInserirNameSpace")]
        [InlineData("AssinaXmlAntigo")]
        [InlineData("AssinaXmlNamespace")]
        public void ErrosLevantamAsExcecoesDoComponente(string metodo)
        {
            // A GUID subject that no certificate in the store has.
            Assert.Throws<VxFalhaAoCarregarCertificadoException>(() => Assina(metodo, XmlAbrasf, PathNsRps, PathNsInfRps, "CN=Inexistente-" + Guid.NewGuid()));
            // Unclosed tags make the XML unparseable.
            Assert.Throws<VxXmlMalFormadoException>(() => Assina(metodo, "<EnviarLoteRpsEnvio><LoteRps>", PathNsRps, PathNsInfRps, fixture.Subject));

            // The missing parent path must come back unchanged on the exception.
            var semPai = Assert.Throws<VxTagPaiAssinaturaInexistenteException>(() => Assina(metodo, XmlAbrasf, "/ns:EnviarLoteRpsEnvio/ns:Lote", PathNsInfRps, fixture.Subject));
            Assert.Equal("/ns:EnviarLoteRpsEnvio/ns:Lote", semPai.NomeTagPaiAssinatura);

            var semTag = Assert.Throws<VxTagAssinaturaInexistenteException>(() => Assina(metodo, XmlAbrasf, PathNsRps, PathNsRps + "/ns:Inf", fixture.Subject));
            Assert.Equal(PathNsRps + "/ns:Inf", semTag.NomeTagAssinatura);

            // The certificate is found but has no private key, so the failure comes from signing
            // rather than from loading.
            Assert.Throws<VxFalhaAssinaturaException>(() => Assina(metodo, XmlAbrasf, PathNsRps, PathNsInfRps, fixture.SubjectSemChave));
        }
    }
}
