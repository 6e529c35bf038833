// Stand-in for the CS-Script package (not served here): only the members Chime calls.
using System;

namespace csscript
{
    public class CompilerException : ApplicationException
    {
        public CompilerException(string message) : base(message)
        {
        }
    }
}
