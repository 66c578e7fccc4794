using System;

namespace VxAssinadorLibrary.Exceptions
{
    /// <summary>
    /// Exceção para quando o XML está mal formado.
    /// </summary>
    public class VxXmlMalFormadoException : Exception
    {
        /// <summary>
        /// Inicializa com a mensagem.
        /// </summary>
        /// <param name="message"></param>
        public VxXmlMalFormadoException(string message) : base(message)
        {
        }
    }
}
