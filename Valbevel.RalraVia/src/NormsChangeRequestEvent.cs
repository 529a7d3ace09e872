using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Valbevel.RalraVia.Model;

namespace Valbevel.RalraVia
{
    /// <summary>
    /// Behind the panel's change-norms button: starts the norms module for the selected elements
    /// in a valid Revit API context.
    /// </summary>
    public class NormsChangeRequestEvent : IExternalEventHandler
    {
        public string GetName()
        {
            return "NormsChangeRequestEvent";
        }

        public void Execute(UIApplication app)
        {
            UIDocument uiDoc = app?.ActiveUIDocument;
            // Уже запущен процесс задания норм?
            if (uiDoc == null || NormsSetter.IsRunProcModuleSetNorms())
                return;

            try
            {
                ICollection<ElementId> elementIds = SelectionModel.GetExistSelectionElementIds(uiDoc);
                if (elementIds.Count > 0)
                {
                    NormsSetter.SetNorms(uiDoc, ref elementIds);
                }
            }
            catch (Exception e)
            {
                Logger.ErrorException("NormsChangeRequestEvent.Execute", e);
            }
        }
    }
}
