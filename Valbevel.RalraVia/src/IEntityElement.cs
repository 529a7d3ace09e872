/*
 * Contract for objects stored in Revit extensible storage: a schema Guid, writing state into an
 * Entity, and reading it back with a success flag.
 */
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Valbevel.RalraVia
{
    using System;

    public interface IEntityElement
    {
        Guid SchemaGuid { get; }
        Entity CreateExtensibleStorage();
        bool UpdateFromExtensibleStorage(Entity entity);
    }
}
