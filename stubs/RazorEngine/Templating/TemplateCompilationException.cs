// Stand-in for the RazorEngine package (not served here): only the members Chime calls.
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Linq;

namespace RazorEngine.Templating
{
    public class TemplateCompilationException : Exception
    {
        public TemplateCompilationException(IList<CompilerError> errors, string template)
            : base("Unable to compile template:\r\n" + string.Join("\r\n", errors.Select(e => $"({e.Line}:{e.Column}) {e.ErrorText}")))
        {
            CompilerErrors = errors;
            Template = template;
        }

        public IList<CompilerError> CompilerErrors { get; }
        public string Template { get; }
    }
}
