using System;
using System.IO;
using VxAssinadorLibrary;
using VxAssinadorLibrary.Exceptions;

namespace VxAssinadorExemplo
{
    /// <summary>
    /// Exemplo de uso do componente pela interface IVxAssinadorXML, como faz um cliente COM.
    /// Sem argumentos lista os certificados; com arquivo.xml, pathTagPai, pathTagAssinar e subject imprime o XML assinado.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            // Typed as the interface so that only the calls a COM client can see are used.
            IVxAssinadorXML assinador = new VxAssinadorXML();

            try
            {
                if (args.Length == 0)
                {
                    foreach (string subject in assinador.ListaCertificados())
                        Console.WriteLine(subject);
                }
                else if (args.Length == 4)
                {
                    Console.WriteLine(assinador.AssinaXml(File.ReadAllText(args[0]), args[1], args[2], args[3]));
                }
                else
                {
                    Console.Error.WriteLine("Uso: exemplo [<arquivo.xml> <pathTagPai> <pathTagAssinar> <subject>]");
                    return 2;
                }
                return 0;
            }
            catch (Exception ex) when (ex.GetType().Namespace == typeof(VxXmlMalFormadoException).Namespace)
            {
                // Only exceptions from the component's own exception namespace are caught. Any
                // other exception leaves Main unhandled. Exit codes are 0 for success, 1 for a
                // component error and 2 for wrong usage.
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }
    }
}
