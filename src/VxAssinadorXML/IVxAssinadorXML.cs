using System;

namespace VxAssinadorLibrary
{
    /// <summary>
    /// Interface com as funcionalidades da Assinatura XML
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.Guid("C6CF40D5-A331-46DC-98A0-14ED45A68113")]
    public interface IVxAssinadorXML
    {
        /// <summary>
        /// Utilizado para assinar um XML, compativel com a versão 1.10 do componente, utilizado no provedor de Vila Velha
        /// </summary>
        /// <param name="xml">XML sem assinatura</param>
        /// <param name="pathTagPaiAssinatura">O elemento pai que abriga a assinatura (Exemplo: Rps) </param>
        /// <param name="pathTagAssinar">O path da tag que terá o atributo ID a ser assinado (Exemplo: InfRps) </param>
        /// <param name="subjectCertificado">Nome do certificado ICP Brasil para Assinar o XML</param>
        /// <returns>XML com Assinatura</returns>
        string AssinaXml(string xml, string pathTagPaiAssinatura, string pathTagAssinar, string subjectCertificado);

        /// <returns>XML com Assinatura - string </returns>
        string AssinaXmlSemInserirNameSpace(string xml, string pathTagPaiAssinatura, string pathTagAssinar, string subjectCertificado);


        /// <summary>
        /// Retorna uma lista com os nomes dos certificados instalados.
        /// </summary>
        /// <returns>string[] com os nomes</returns>
        string[] ListaCertificados();
     }
}
