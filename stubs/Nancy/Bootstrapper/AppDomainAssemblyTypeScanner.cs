// Stand-in for Nancy 1.x (not served here): only the members Chime calls.
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Nancy.Bootstrapper
{
    /// <summary>Finds the classes of the loaded assemblies (and the Nancy.* assemblies beside the program) that Nancy builds itself.</summary>
    public static class AppDomainAssemblyTypeScanner
    {
        private static readonly Lazy<bool> LoadNancyAssemblies = new Lazy<bool>(() =>
        {
            foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "Nancy.*.dll"))
            {
                try
                {
                    Assembly.Load(AssemblyName.GetAssemblyName(file));
                }
                catch (Exception e) when (e is BadImageFormatException || e is FileLoadException)
                {
                }
            }
            return true;
        });

        /// <summary>Non-abstract classes that implement or extend T and have a public parameterless constructor.</summary>
        public static Type[] TypesOf<T>()
        {
            var nancy = typeof(T).Assembly;
            _ = LoadNancyAssemblies.Value;
            return AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.IsDynamic && (a == nancy || a.GetReferencedAssemblies().Any(r => r.Name == nancy.GetName().Name)))
                .SelectMany(a =>
                {
                    try
                    {
                        return a.GetTypes();
                    }
                    catch (ReflectionTypeLoadException e)
                    {
                        return e.Types.Where(t => t != null).ToArray();
                    }
                })
                .Where(t => typeof(T).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract && !t.ContainsGenericParameters && t.GetConstructor(Type.EmptyTypes) != null)
                .ToArray();
        }
    }
}
