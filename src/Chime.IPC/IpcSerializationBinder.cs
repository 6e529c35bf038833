using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Chime.IPC
{
    /// <summary>
    /// Binds the type names in the IPC messages and commands that Chime and its queue hosts send each other to this
    /// program's own types and to the generic collections and simple values that hold them; any other type that a
    /// message names is refused.
    /// </summary>
    public class IpcSerializationBinder : DefaultSerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName)
        {
            var type = base.BindToType(assemblyName, typeName);
            if (!IsIpcType(type))
            {
                throw new JsonSerializationException($"Type {typeName} is not sent between Chime and its queue hosts");
            }

            return type;
        }

        private static bool IsIpcType(Type type)
        {
            return type.Assembly == typeof(IpcSerializationBinder).Assembly || type.IsPrimitive || type == typeof(string) || type == typeof(Guid) || type == typeof(DateTime)
                || type.IsArray && IsIpcType(type.GetElementType())
                || type.IsGenericType && type.Namespace == "System.Collections.Generic" && type.GetGenericArguments().All(IsIpcType);
        }
    }
}
