/*
 * Handler for a Revit external event: Revit calls Execute in its API context when the linked
 * ExternalEvent is raised. Execute first switches NormsManager into view mode and then shows the
 * elements. Any exception is shown in a message box naming ResultFilePath and is not passed on.
 */
using System;
using Valbevel.RalraVia.Model;
using Autodesk.Revit.UI;
using System.Windows;

namespace Valbevel.RalraVia
{
    public class SmetaViewModeHandler : IExternalEventHandler
    {
        #region Properties

        /// <summary>
        /// Used here only in the error message; a null value gives an empty file name in that text.
        /// </summary>
        public string ResultFilePath { get; set; }

        #endregion // Properties.

        #region IExternalEventHandler Members

        public String GetName()
        {
            // The name Revit reports for this handler.
            return "SmetaViewModeHandler"; 
        }

        public void Execute(UIApplication uiApp)
        {
            try
            {
                NormsManager.Instance.OnStartViewMode();
                NormsManager.Instance.ShowElements();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Не удалось обработать файл " + ResultFilePath + ":\n" + ex.Message, "Ошибка обработки результата");
            }
        }

        #endregion // IExternalEventHandler Members.
    }
}
