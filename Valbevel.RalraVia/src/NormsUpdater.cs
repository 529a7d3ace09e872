using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Valbevel.RalraVia.RevitExtensions;
using Valbevel.RalraVia.Utils;

namespace Valbevel.RalraVia
{
    /// <summary>
    /// Keeps the status flags of stored norms in step with the model: an element that arrives with
    /// norms (a copy) is marked newly added, and an element with norms whose shape or parameters
    /// change is marked updated and changed. Entity writes alone do not trigger it.
    /// </summary>
    public class NormsUpdater : IUpdater
    {
        private readonly UpdaterId _updaterId;

        public NormsUpdater(AddInId addInId)
        {
            _updaterId = new UpdaterId(addInId, new Guid("6E0F4B2A-9C1D-4E7B-A3F5-2D8C9B1E4A70"));
        }

        public void Register()
        {
            UpdaterRegistry.RegisterUpdater(this);
            var filter = new ExtensibleStorageFilter(NormsSchemaRepository.GetSchemaGuid());
            UpdaterRegistry.AddTrigger(_updaterId, filter, Element.GetChangeTypeElementAddition());
            UpdaterRegistry.AddTrigger(_updaterId, filter, Element.GetChangeTypeGeometry());
        }

        public void Unregister()
        {
            if (UpdaterRegistry.IsUpdaterRegistered(_updaterId))
            {
                UpdaterRegistry.UnregisterUpdater(_updaterId);
            }
        }

        /// <summary>
        /// Stops the flags from being set while the plug-in itself rewrites stored norms.
        /// </summary>
        public void Suspend()
        {
            UpdaterRegistry.DisableUpdater(_updaterId);
        }

        public void Resume()
        {
            UpdaterRegistry.EnableUpdater(_updaterId);
        }

        public void Execute(UpdaterData data)
        {
            var document = data.GetDocument();
            foreach (var id in data.GetAddedElementIds())
            {
                Mark(document.GetElement(id), normsElement => normsElement.IsNewlyAdded = true);
            }

            foreach (var id in data.GetModifiedElementIds())
            {
                Mark(document.GetElement(id), normsElement =>
                {
                    normsElement.IsUpdated = true;
                    normsElement.IsChanged = true;
                });
            }
        }

        private static void Mark(Element element, Action<Model.NormsElement> setFlags)
        {
            var normsElement = element?.GetNormsElement();
            if (normsElement == null)
            {
                return;
            }

            if (normsElement.IsIgnored)
            {
                return;
            }

            setFlags(normsElement);
            element.SetEntity(normsElement.CreateExtensibleStorage());
        }

        public UpdaterId GetUpdaterId() => _updaterId;

        public ChangePriority GetChangePriority() => ChangePriority.FloorsRoofsStructuralWalls;

        public string GetUpdaterName() => "NormsUpdater";

        public string GetAdditionalInformation() => "Отмечает добавленные и изменённые элементы со сметными нормами";
    }
}
