using System;

namespace VxAssinadorLibrary.Exceptions
{
    /// <summary>
    /// Exceção para situações onde a tag de assinatura no XML não existe.
    /// </summary>
    public class VxTagAssinaturaInexistenteException : Exception
    {
        /// <summary>
        /// Nome da tag de assinatura.
        /// </summary>
        public string NomeTagAssinatura { get; set; }

        /// <summary>
        /// Inilaliza a exceção com o nome da tag de assinatura e a mensagem.
        /// </summary>
        /// <param name="nomeTagAssinatura">Nome da tag de assinatura.</param>
        /// <param name="message">Mensagem de erro.</param>
        public VxTagAssinaturaInexistenteException(string nomeTagAssinatura, string message) : base(message)
        {
            // Keeps the path exactly as the caller passed it, before any prefix is inserted, so it
            // can be matched against the caller's own input.
            NomeTagAssinatura = nomeTagAssinatura;
        }
    }
}
