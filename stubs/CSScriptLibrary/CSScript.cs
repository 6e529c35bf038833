// Stand-in for the CS-Script package (not served here): only the members Chime calls.
using System;
using System.CodeDom.Compiler;
using System.Linq;
using System.Reflection;
using Microsoft.CSharp;

namespace CSScriptLibrary
{
    public static class CSScript
    {
        /// <summary>
        /// Compiles C# source in memory against the assemblies loaded in the process.
        /// </summary>
        public static Assembly LoadCode(string scriptText)
        {
            using (var provider = new CSharpCodeProvider())
            {
                var parameters = new CompilerParameters { GenerateInMemory = true, GenerateExecutable = false };
                foreach (var location in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic && !string.IsNullOrEmpty(a.Location)).Select(a => a.Location).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    parameters.ReferencedAssemblies.Add(location);
                }

                var results = provider.CompileAssemblyFromSource(parameters, scriptText);
                if (results.Errors.HasErrors)
                {
                    throw new csscript.CompilerException(string.Join(Environment.NewLine, results.Errors.Cast<CompilerError>().Where(e => !e.IsWarning)));
                }

                return results.CompiledAssembly;
            }
        }
    }
}
