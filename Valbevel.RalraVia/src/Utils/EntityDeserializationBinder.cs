/*
 * Resolves types while deserializing, sending only the one type name given to the constructor to
 * the running assembly instead of the assembly recorded in the data.
 */
using System;
using System.Reflection;
using System.Runtime.Serialization;

namespace Valbevel.RalraVia.Utils;

internal sealed class EntityDeserializationBinder : SerializationBinder
{
    private readonly string _typeName;

    public EntityDeserializationBinder(string typeName)
    {
        _typeName = typeName;
    }

#pragma warning disable MA0051
    public override Type BindToType(string assemblyName, string typeName)
#pragma warning restore MA0051
    {
        var executingAssemblyName = Assembly.GetExecutingAssembly().FullName;
        // Other type names keep the assembly name found in the stream.
        if (assemblyName != executingAssemblyName && typeName == _typeName)
        {
            assemblyName = executingAssemblyName;
        }

        // Type.GetType returns null when the name cannot be resolved.
        return Type.GetType($"{typeName}, {assemblyName}");
    }
}
