// Stand-in for the CS-Script package (not served here): only the members Chime calls.
using System;
using System.Linq;
using System.Reflection;

namespace CSScriptLibrary
{
    public class AsmHelper
    {
        private readonly Assembly _assembly;

        public AsmHelper(Assembly assembly)
        {
            _assembly = assembly ?? throw new ArgumentNullException(nameof(assembly));
        }

        /// <summary>
        /// Creates an instance of the assembly's type with this name (full or simple).
        /// </summary>
        public object CreateObject(string typeName)
        {
            var type = _assembly.GetType(typeName) ?? _assembly.GetTypes().FirstOrDefault(t => t.Name == typeName)
                       ?? throw new TypeLoadException($"Type {typeName} not found in {_assembly.FullName}");
            return Activator.CreateInstance(type);
        }
    }
}
