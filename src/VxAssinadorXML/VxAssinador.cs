using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.Xml;
using VxAssinadorLibrary.Exceptions;
using System.Text.RegularExpressions;

namespace VxAssinadorLibrary
{
    /// <summary>
    /// Classe com as funcionalidades do componente da Assinatura XML
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    [System.Runtime.InteropServices.ComDefaultInterface(typeof(IVxAssinadorXML))]
    [System.Runtime.InteropServices.Guid("1BEAFAF3-54D1-4EEC-BAF6-FFF3378CFCB9")]
    public class VxAssinadorXML : IVxAssinadorXML
    {
        /// <summary>
        /// Looks in the current user's personal ("MY") store. OpenExistingOnly makes Open throw
        /// instead of creating the store when it does not exist.
        /// </summary>
        private X509Certificate2 GetCertificadoBySubject(string subject)
        {
            var store = new X509Store("MY", StoreLocation.CurrentUser);
            store.Open(OpenFlags.OpenExistingOnly);

            // Subject must equal the full distinguished name exactly (ordinal, case-sensitive), as
            // returned by ListaCertificados. The first match wins, and null means none matched.
            foreach (X509Certificate2 certificado in store.Certificates)
                if (certificado.Subject.Equals(subject))
                    return certificado;

            return null;
        }

        /// <summary>
        /// Prefixes every step of an XPath with ns unless the path already starts with that prefix,
        /// ignoring case. Example with ns "ns": "/Rps/InfRps" becomes "/ns:Rps/ns:InfRps", while
        /// "/NS:Rps/InfRps" is returned untouched because only the start is checked.
        /// </summary>
        private string InsereNamespacePathAntigo(string path, string ns)
        {
            if (path.StartsWith("/" + ns + ":", StringComparison.CurrentCultureIgnoreCase))
                return path;

            // The lookahead needs at least one character after the slash, so a trailing slash gets
            // no prefix.
            return (new Regex(@"\/(?=.+)")).Replace(path, "/" + ns + ":");
        }

        /// <summary>
        /// Adds the ns prefix only to steps that have none. Example: "/Rps/ds:Signature" becomes
        /// "/ns:Rps/ds:Signature".
        /// </summary>
        private string InsereNamespacePath(string path, string ns)
        {
            string newPath = "";
            var r = new Regex(@"\/[^:\/]+:");
            var paths = new List<string>( path.Split(new char[] { '/' }) );
            // The piece before the first slash is dropped, so the path must start with "/". For
            // "Rps/InfRps" the step "Rps" would be lost and the result is "/ns:InfRps".
            paths.RemoveAt(0);

            foreach (string p in paths)
            {
                // A step counts as prefixed when some characters and a colon come before its name.
                if (r.IsMatch("/" + p))
                {
                    newPath = newPath + "/" + p;
                }
                else
                {
                    newPath = newPath + "/" + ns + ":" +  p;
                }
            }

            return newPath;
        }
        /// <summary>
        /// Método que recebe um xml sem assinatura, as tags a serem assinadas e o nome do certificado digital e retorna um xml assinado.
        /// </summary>
        /// <param name="xml">XML sem assinatura</param>
        /// <param name="pathTagPaiAssinatura">O elemento pai que abriga a assinatura (Exemplo: Rps) </param>
        /// <param name="pathTagAssinar">O path da tag que terá o atributo ID a ser assinado (Exemplo: InfRps) </param>
        /// <param name="subjectCertificado">Nome do certificado ICP Brasil para Assinar o XML</param>
        /// <returns>XML com Assinatura - string </returns>
        public string AssinaXmlAntigo(string xml, string pathTagPaiAssinatura, string pathTagAssinar, string subjectCertificado)
        {
            XmlDocument docXml = new XmlDocument();
            // Whitespace between elements is dropped on load, so both the output and the canonical
            // form that is digested are compact. Changing this changes the signed bytes.
            docXml.PreserveWhitespace = false;

            // The certificate is resolved before parsing, so a missing certificate is reported
            // even when the XML is also malformed.
            X509Certificate2 cert = GetCertificadoBySubject(subjectCertificado);
            if (cert == null)
                throw new VxFalhaAoCarregarCertificadoException("Problemas no certificado digital!");

            XmlNode tagPaiAssinatura;
            XmlNamespaceManager namespaceMgr;
            string nsPaiAssinatura;
            string pathPaiAssinatura, pathAssinatura;

            try
            {
                docXml.LoadXml(xml);
            }
            catch (Exception ex)
            {
                throw new VxXmlMalFormadoException("Erro: XML mal formado - " + ex.Message);
            }

            tagPaiAssinatura = docXml.DocumentElement;
            namespaceMgr = new XmlNamespaceManager(docXml.NameTable);
            // The root's prefix, or "ns" when it has none, is bound to the root's namespace and
            // put on every step of both paths. Both tags must therefore be in the root's
            // namespace.
            nsPaiAssinatura = (!String.IsNullOrEmpty(tagPaiAssinatura.Prefix) ? tagPaiAssinatura.Prefix : "ns");
            namespaceMgr.AddNamespace(nsPaiAssinatura, tagPaiAssinatura.NamespaceURI);

            pathPaiAssinatura = InsereNamespacePathAntigo(pathTagPaiAssinatura, nsPaiAssinatura);
            pathAssinatura = InsereNamespacePathAntigo(pathTagAssinar, nsPaiAssinatura);

            // Both paths are checked up front so that a missing tag raises its own exception
            // instead of the generic signing failure below.
            if (tagPaiAssinatura.SelectNodes(pathPaiAssinatura, namespaceMgr).Count == 0)
                throw new VxTagPaiAssinaturaInexistenteException(pathTagPaiAssinatura, "A tag pai da assinatura " + pathTagPaiAssinatura.Trim() + " inexiste com uma filha " + pathTagAssinar.Trim());

            if (tagPaiAssinatura.SelectNodes(pathAssinatura, namespaceMgr).Count == 0)
                throw new VxTagAssinaturaInexistenteException(pathTagAssinar, "A tag de assinatura " + pathTagAssinar.Trim() + " inexiste");

            try
            {
                SignedXml sXml = new SignedXml(docXml);
                // If the certificate has no usable private key, this fails inside the try and
                // surfaces as VxFalhaAssinaturaException.
                sXml.SigningKey = cert.PrivateKey;

                // If the tag to sign has no Id attribute, the Uri stays "", which references the
                // whole document.
                Reference reference = new Reference("");

                XmlNode filho = tagPaiAssinatura.SelectSingleNode(pathPaiAssinatura, namespaceMgr);

                // Only the first node matched by the path is used. The attribute name is compared
                // ignoring case, so "Id" and "ID" both match. If several match, the last one wins.
                foreach (XmlAttribute xmlAtr in tagPaiAssinatura.SelectSingleNode(pathAssinatura, namespaceMgr).Attributes)
                    if (xmlAtr.Name.ToLower() == "id")
                        reference.Uri = "#" + xmlAtr.InnerText;

                // Enveloped must come before C14N. It removes the Signature element from the
                // digested content, so appending the signature afterwards does not change the
                // digest.
                XmlDsigEnvelopedSignatureTransform envelopedSignatureTransform = new XmlDsigEnvelopedSignatureTransform();
                reference.AddTransform(envelopedSignatureTransform);

                XmlDsigC14NTransform c14NTransform = new XmlDsigC14NTransform();
                reference.AddTransform(c14NTransform);

                sXml.AddReference(reference);

                KeyInfo keyInfo = new KeyInfo();
                // Embeds the signing certificate in KeyInfo so the receiver can verify the
                // signature without looking the certificate up.
                keyInfo.AddClause(new KeyInfoX509Data(cert));
                sXml.KeyInfo = keyInfo;

                // Compute the signature.
                sXml.ComputeSignature();

                XmlElement signElem = sXml.GetXml();

                // The signature becomes the last child of the first node matched by the parent
                // path. ImportNode yields a copy owned by docXml, which AppendChild requires.
                filho.AppendChild(docXml.ImportNode(signElem, true));

                return docXml.OuterXml;
            }
            catch (Exception ex)
            {
                // Any failure in this block, including a node lookup that returns nothing, is
                // rethrown carrying only the original message text.
                throw new VxFalhaAssinaturaException("Erro: Ao assinar o documento - " + ex.Message);
            }


        }

        /// <summary>
        /// Método que recebe um xml sem assinatura, as tags a serem assinadas e o nome do certificado digital e retorna um xml assinado e mudanças no escopo de namespaces foram feitos para serem compativeis com o provedor de Vila Velha
        /// </summary>
        /// <param name="xml">XML sem assinatura</param>
        /// <param name="pathTagPaiAssinatura">O elemento pai que abriga a assinatura (Exemplo: Rps) </param>
        /// <param name="pathTagAssinar">O path da tag que terá o atributo ID a ser assinado (Exemplo: InfRps) </param>
        /// <param name="subjectCertificado">Nome do certificado ICP Brasil para Assinar o XML</param>
        /// <returns>XML com Assinatura</returns>
        public string AssinaXml(string xml, string pathTagPaiAssinatura, string pathTagAssinar, string subjectCertificado)
        {
            var xmlDoc = new XmlDocument();
            xmlDoc.PreserveWhitespace = false;

            X509Certificate2 cert = GetCertificadoBySubject(subjectCertificado);
            if (cert == null)
                throw new VxFalhaAoCarregarCertificadoException("Problemas no certificado digital!");

            XmlNode tagPaiAssinatura;
            XmlNamespaceManager namespaceMgr;
            string pathPaiAssinatura, pathAssinatura;

            try
            {
                xmlDoc.LoadXml(xml);
            }
            catch (Exception ex)
            {
                throw new VxXmlMalFormadoException("Erro: XML mal formado - " + ex.Message);
            }

            tagPaiAssinatura = xmlDoc.DocumentElement;
            namespaceMgr = new XmlNamespaceManager(xmlDoc.NameTable);

            // Every namespace declared on the root element itself is registered under its own
            // prefix, with the default namespace registered as "ns". Declarations on descendants
            // are not seen.
            foreach (KeyValuePair<string, string> kvp in tagPaiAssinatura.CreateNavigator().GetNamespacesInScope(System.Xml.XmlNamespaceScope.Local))
            {
                var nsKey = (!String.IsNullOrEmpty(kvp.Key) ? kvp.Key : "ns");
                namespaceMgr.AddNamespace(nsKey, kvp.Value);
            }

            // Unprefixed steps are resolved in the root's default namespace. If the root declares
            // no default namespace, "ns" is unbound and the query throws an exception that is not
            // wrapped.
            pathPaiAssinatura = InsereNamespacePath(pathTagPaiAssinatura, "ns");
            pathAssinatura = InsereNamespacePath(pathTagAssinar, "ns");

            if (tagPaiAssinatura.SelectNodes(pathPaiAssinatura, namespaceMgr).Count == 0)
                throw new VxTagPaiAssinaturaInexistenteException(pathTagPaiAssinatura, "A tag pai da assinatura " + pathTagPaiAssinatura.Trim() + " inexiste com uma filha " + pathTagAssinar.Trim());

            if (tagPaiAssinatura.SelectNodes(pathAssinatura, namespaceMgr).Count == 0)
                throw new VxTagAssinaturaInexistenteException(pathTagAssinar, "A tag de assinatura " + pathTagAssinar.Trim() + " inexiste");

            try
            {
                var sx = new SignedXml(xmlDoc);
                sx.SigningKey = cert.PrivateKey;

                var reference = new Reference("");

                XmlNode filho = tagPaiAssinatura.SelectSingleNode(pathPaiAssinatura, namespaceMgr);

                foreach (XmlAttribute xmlAtr in tagPaiAssinatura.SelectSingleNode(pathAssinatura, namespaceMgr).Attributes)
                    if (xmlAtr.Name.ToLower() == "id")
                        reference.Uri = "#" + xmlAtr.InnerText;
                var envelopedSignatureTransform = new XmlDsigEnvelopedSignatureTransform();

                reference.AddTransform(envelopedSignatureTransform);

                XmlDsigC14NTransform c14NTransform = new XmlDsigC14NTransform();
                reference.AddTransform(c14NTransform);

                sx.AddReference(reference);

                KeyInfo keyInfo = new KeyInfo();
                keyInfo.AddClause(new KeyInfoX509Data(cert));
                sx.KeyInfo = keyInfo;

                // Compute the signature.
                sx.ComputeSignature();

                XmlElement signElem = sx.GetXml();

                filho.AppendChild(xmlDoc.ImportNode(signElem, true));

                return xmlDoc.OuterXml;
            }
            catch (Exception ex)
            {
                throw new VxFalhaAssinaturaException("Erro: Ao assinar o documento - " + ex.Message);
            }


        }


        /// <summary>
        /// Método que recebe um xml sem assinatura, as tags a serem assinadas e o nome do certificado digital e retorna um xml assinado, como foi feito com a namespace de Vila Velha, se o xml tive mais escopos de namespace, como em alguns provedores so gera 1 namespace no schema, poderá ocorrer erros, usar o método AssinaXml na versão sem a sufixo SemInserirNameSpace.
        /// </summary>
        /// <param name="xml">XML sem assinatura</param>
        /// <param name="pathTagPaiAssinatura">O elemento pai que abriga a assinatura (Exemplo: Rps) </param>
        /// <param name="pathTagAssinar">O path da tag que terá o atributo ID a ser assinado (Exemplo: InfRps) </param>
        /// <param name="subjectCertificado">Nome do certificado ICP Brasil para Assinar o XML</param>
        /// <returns>XML com Assinatura</returns>
        public string AssinaXmlSemInserirNameSpace(string xml, string pathTagPaiAssinatura, string pathTagAssinar, string subjectCertificado)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.PreserveWhitespace = false;

            X509Certificate2 cert = GetCertificadoBySubject(subjectCertificado);
            if (cert == null)
                throw new VxFalhaAoCarregarCertificadoException("Problemas no certificado digital!");

            XmlNode tagPaiAssinatura;
            XmlNamespaceManager namespaceMgr;
            string pathPaiAssinatura, pathAssinatura;

            try
            {
                xmlDoc.LoadXml(xml);
            }
            catch (Exception ex)
            {
                throw new VxXmlMalFormadoException("Erro: XML mal formado - " + ex.Message);
            }

            tagPaiAssinatura = xmlDoc.DocumentElement;
            namespaceMgr = new XmlNamespaceManager(xmlDoc.NameTable);

            foreach (KeyValuePair<string, string> kvp in tagPaiAssinatura.CreateNavigator().GetNamespacesInScope(System.Xml.XmlNamespaceScope.Local))
            {
                var nsKey = (!String.IsNullOrEmpty(kvp.Key) ? kvp.Key : "ns");
                namespaceMgr.AddNamespace(nsKey, kvp.Value);
            }

            // Paths are used as given. Steps need the root's own prefixes, or "ns" for its default
            // namespace, because an unprefixed XPath step matches only elements with no namespace.
            pathPaiAssinatura = pathTagPaiAssinatura;
            pathAssinatura = pathTagAssinar;

            if (tagPaiAssinatura.SelectNodes(pathPaiAssinatura, namespaceMgr).Count == 0)
                throw new VxTagPaiAssinaturaInexistenteException(pathTagPaiAssinatura, "A tag pai da assinatura " + pathTagPaiAssinatura.Trim() + " inexiste com uma filha " + pathTagAssinar.Trim());

            if (tagPaiAssinatura.SelectNodes(pathAssinatura, namespaceMgr).Count == 0)
                throw new VxTagAssinaturaInexistenteException(pathTagAssinar, "A tag de assinatura " + pathTagAssinar.Trim() + " inexiste");

            try
            {
                var sx = new SignedXml(xmlDoc);
                sx.SigningKey = cert.PrivateKey;

                var reference = new Reference("");

                XmlNode filho = tagPaiAssinatura.SelectSingleNode(pathPaiAssinatura, namespaceMgr);

                foreach (XmlAttribute xmlAtr in tagPaiAssinatura.SelectSingleNode(pathAssinatura, namespaceMgr).Attributes)
                    if (xmlAtr.Name.ToLower() == "id")
                        reference.Uri = "#" + xmlAtr.InnerText;
                var envelopedSignatureTransform = new XmlDsigEnvelopedSignatureTransform();

                reference.AddTransform(envelopedSignatureTransform);

                XmlDsigC14NTransform c14NTransform = new XmlDsigC14NTransform();
                reference.AddTransform(c14NTransform);

                sx.AddReference(reference);

                KeyInfo keyInfo = new KeyInfo();
                keyInfo.AddClause(new KeyInfoX509Data(cert));
                sx.KeyInfo = keyInfo;

                // Compute the signature.
                sx.ComputeSignature();

                XmlElement signElem = sx.GetXml();

                filho.AppendChild(xmlDoc.ImportNode(signElem, true));

                return xmlDoc.OuterXml;
            }
            catch (Exception ex)
            {
                throw new VxFalhaAssinaturaException("Erro: Ao assinar o documento - " + ex.Message);
            }


        }

        /// <summary>
        /// Método que recebe um xml sem assinatura, as tags a serem assinadas e o nome do certificado digital e retorna um xml assinado.
        /// </summary>
        /// <param name="xml">XML sem assinatura</param>
        /// <param name="pathTagPaiAssinatura">O elemento pai que abriga a assinatura (Exemplo: Rps) </param>
        /// <param name="pathTagAssinar">O path da tag que terá o atributo ID a ser assinado (Exemplo: InfRps) </param>
        /// <param name="subjectCertificado">Nome do certificado ICP Brasil para Assinar o XML</param>
        /// <param name="nameSpace">Nome da Namespace do xml que contem a entidade para assinatura.</param>
        /// <returns>XML com Assinatura</returns>
        public string AssinaXmlNamespace(string xml, string pathTagPaiAssinatura, string pathTagAssinar, string subjectCertificado, string nameSpace)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.PreserveWhitespace = false;

            X509Certificate2 cert = GetCertificadoBySubject(subjectCertificado);
            if (cert == null)
                throw new VxFalhaAoCarregarCertificadoException("Problemas no certificado digital!");

            XmlNode tagPaiAssinatura;
            XmlNamespaceManager namespaceMgr;
            string nsPaiAssinatura;
            string pathPaiAssinatura, pathAssinatura;
            try
            {
                xmlDoc.LoadXml(xml);
            }
            catch (Exception ex)
            {
                throw new VxXmlMalFormadoException("Erro: XML mal formado - " + ex.Message);
            }

            tagPaiAssinatura = xmlDoc.DocumentElement;
            namespaceMgr = new XmlNamespaceManager(xmlDoc.NameTable);
            nsPaiAssinatura = (!String.IsNullOrEmpty(tagPaiAssinatura.Prefix) ? tagPaiAssinatura.Prefix : "ns");
            // The caller's namespace, not the root's, is bound to the prefix. This lets the paths
            // target elements in a namespace other than the root's.
            namespaceMgr.AddNamespace(nsPaiAssinatura, nameSpace);

            pathPaiAssinatura = InsereNamespacePathAntigo(pathTagPaiAssinatura, nsPaiAssinatura);
            pathAssinatura = InsereNamespacePathAntigo(pathTagAssinar, nsPaiAssinatura);

            if (tagPaiAssinatura.SelectNodes(pathPaiAssinatura, namespaceMgr).Count == 0)
                throw new VxTagPaiAssinaturaInexistenteException(pathTagPaiAssinatura, "A tag pai da assinatura " + pathTagPaiAssinatura.Trim() + " inexiste com uma filha " + pathTagAssinar.Trim());

            if (tagPaiAssinatura.SelectNodes(pathAssinatura, namespaceMgr).Count == 0)
                throw new VxTagAssinaturaInexistenteException(pathTagAssinar, "A tag de assinatura " + pathTagAssinar.Trim() + " inexiste");

            try
            {
                SignedXml sx = new SignedXml(xmlDoc);
                sx.SigningKey = cert.PrivateKey;

                Reference reference = new Reference("");
                XmlNode filho = tagPaiAssinatura.SelectSingleNode(pathPaiAssinatura, namespaceMgr);

                foreach (XmlAttribute xmlAtr in tagPaiAssinatura.SelectSingleNode(pathAssinatura, namespaceMgr).Attributes)
                    if (xmlAtr.Name.ToLower() == "id")
                        reference.Uri = "#" + xmlAtr.InnerText;

                XmlDsigEnvelopedSignatureTransform envelopedSignatureTransform = new XmlDsigEnvelopedSignatureTransform();
                reference.AddTransform(envelopedSignatureTransform);

                XmlDsigC14NTransform c14NTransform = new XmlDsigC14NTransform();
                reference.AddTransform(c14NTransform);

                sx.AddReference(reference);

                KeyInfo keyInfo = new KeyInfo();
                keyInfo.AddClause(new KeyInfoX509Data(cert));
                sx.KeyInfo = keyInfo;

                // Compute the signature.
                sx.ComputeSignature();

                XmlElement signElem = sx.GetXml();

                filho.AppendChild(xmlDoc.ImportNode(signElem, true));

                return xmlDoc.OuterXml;
            }
            catch (Exception ex)
            {
                throw new VxFalhaAssinaturaException("Erro: Ao assinar o documento - " + ex.Message);
            }


        }

        /// <summary>
        /// Método que retorna uma lista de nomes dos certificados instalados na máquina.
        /// </summary>
        /// <returns>array de string com os nomes</returns>
        public string[] ListaCertificados()
        {
            var store = new X509Store("MY", StoreLocation.CurrentUser);
            store.Open(OpenFlags.OpenExistingOnly);
            // Subjects come back in store order and are the exact strings GetCertificadoBySubject
            // compares against. An empty store yields an empty array.
            string[] arrayString = new string[store.Certificates.Count];
            for (int i = 0; i < store.Certificates.Count; i++)
            {
                var cert = store.Certificates[i];
                arrayString[i] = cert.Subject;
            }
            return arrayString;
        }

    }
}
