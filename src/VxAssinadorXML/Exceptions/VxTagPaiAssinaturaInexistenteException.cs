using System;

namespace VxAssinadorLibrary.Exceptions
{
    /// <summary>
    /// Exceção para situações onde a tag pai da assinatura não existe no XML.
    /// </summary>
    public class VxTagPaiAssinaturaInexistenteException : Exception
    {
        /// <summary>
        /// Nome da tag pai de assinatura.
        /// </summary>
        public string NomeTagPaiAssinatura { get; set; }

        /// <summary>
        /// Inicializa a exceção com o nome da tag pai e a mensagem.
        /// </summary>
        /// <param name="nomeTagPaiAssinatura">Nome da tag pai de assinatura.</param>
        /// <param name="message">Mensagem de erro.</param>
        public VxTagPaiAssinaturaInexistenteException(string nomeTagPaiAssinatura, string message) : base(message)
        {
            // Keeps the parent path exactly as the caller passed it, before any prefix is
            // inserted, so it can be matched against the caller's own input.
            NomeTagPaiAssinatura = nomeTagPaiAssinatura;
        }
    }
}
