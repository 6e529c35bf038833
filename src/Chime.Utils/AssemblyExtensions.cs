using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Chime.Utils
{
    public static class AssemblyExtensions
    {
        /// <summary>
        /// The assembly's types that can be loaded: a type that needs an assembly this runtime lacks is left out.
        /// </summary>
        public static IEnumerable<Type> GetLoadableTypes(this Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                // Types that failed to load are null in this array. The rest can still be used.
                return e.Types.Where(t => t != null);
            }
        }
    }
}
