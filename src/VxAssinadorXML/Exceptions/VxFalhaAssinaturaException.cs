using System;

namespace VxAssinadorLibrary.Exceptions
{
    /// <summary>
    /// Exceção para falhas na assinatura de um xml
    /// </summary>
    public class VxFalhaAssinaturaException : Exception
    {
        /// <summary>
        /// Inicializa a exception com uma mensagem
        /// </summary>
        /// <param name="message"></param>
        public VxFalhaAssinaturaException(string message) : base(message)
        {
        }
    }
}
