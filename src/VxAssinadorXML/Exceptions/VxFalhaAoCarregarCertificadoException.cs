using System;

namespace VxAssinadorLibrary.Exceptions
{
    /// <summary>
    /// Exceção para falhas no carregamento do certificado.
    /// </summary>
    public class VxFalhaAoCarregarCertificadoException : Exception
    {
        /// <summary>
        /// Inicializa a exception com uma mensagem.
        /// </summary>
        /// <param name="message">Mensagem do erro.</param>
        public VxFalhaAoCarregarCertificadoException(string message) : base(message)
        {
        }
    }
}
