// Stand-in for the RazorEngine package (not served here): only the members Chime calls.
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Razor;
using System.Web.Razor.Generator;
using Microsoft.CSharp;
using RazorEngine.Templating;

namespace RazorEngine.Compilation
{
    /// <summary>Turns a Razor template into C# with System.Web.Razor and compiles it into a TemplateBase class.</summary>
    internal static class CompilerService
    {
        private static int _count;

        public static Type Compile(string template, Type modelType)
        {
            var className = "Template" + Interlocked.Increment(ref _count);
            var host = new RazorEngineHost(new CSharpRazorCodeLanguage())
            {
                DefaultBaseClass = $"RazorEngine.Templating.TemplateBase<{TypeName(modelType)}>",
                DefaultClassName = className,
                DefaultNamespace = "RazorEngine.Dynamic",
                GeneratedClassContext = new GeneratedClassContext("Execute", "Write", "WriteLiteral", "WriteTo", "WriteLiteralTo", null)
            };
            foreach (var ns in new[] { "System", "System.Collections.Generic", "System.Linq" })
            {
                host.NamespaceImports.Add(ns);
            }
            GeneratorResults razor;
            // @model lines are removed here, so the model type comes only from modelType, or is
            // dynamic when that is null or not public. RazorEngine takes the model type from the
            // @model directive.
            using (var reader = new StringReader(Regex.Replace(template ?? string.Empty, @"^[ \t]*@model\s[^\r\n]*", string.Empty, RegexOptions.Multiline)))
            {
                razor = new RazorTemplateEngine(host).GenerateCode(reader);
            }
            var parameters = new CompilerParameters { GenerateInMemory = true };
            parameters.ReferencedAssemblies.AddRange(AppDomain.CurrentDomain.GetAssemblies()
                .Concat(new[] { typeof(TemplateBase).Assembly, typeof(Microsoft.CSharp.RuntimeBinder.Binder).Assembly, typeof(Enumerable).Assembly })
                .Where(a => !a.IsDynamic && !string.IsNullOrEmpty(a.Location)).Select(a => a.Location).Distinct().ToArray());
            CompilerResults results;
            using (var provider = new CSharpCodeProvider())
            {
                results = provider.CompileAssemblyFromDom(parameters, razor.GeneratedCode);
            }
            var errors = razor.ParserErrors.Select(e => new CompilerError(null, e.Location.LineIndex + 1, e.Location.CharacterIndex + 1, "Razor", e.Message))
                .Concat(results.Errors.Cast<CompilerError>().Where(e => !e.IsWarning)).ToList();
            if (errors.Count > 0)
            {
                throw new TemplateCompilationException(errors, template);
            }
            return results.CompiledAssembly.GetType("RazorEngine.Dynamic." + className);
        }

        private static string TypeName(Type type)
        {
            if (type == null || !type.IsVisible)
            {
                return "dynamic";
            }
            var name = type.FullName.Replace('+', '.');
            return type.IsGenericType ? $"{name.Substring(0, name.IndexOf('`'))}<{string.Join(", ", type.GetGenericArguments().Select(TypeName))}>" : name;
        }
    }
}
