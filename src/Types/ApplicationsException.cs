/*
 * Exception that carries a message together with a parameter array; the new Message property hides
 * Exception.Message, and the constructor sets both to the same text.
 */
using System;

namespace NordaVio.Applications.Types
{
    public class ApplicationsException : Exception
    {
        public new string Message { get; set; }
        public string[] Parameters { get; private set; }

        public ApplicationsException(string message, params string[] parameters)
            : base(message)
        {
            this.Message = message;
            this.Parameters = parameters;
        }
    }
}
