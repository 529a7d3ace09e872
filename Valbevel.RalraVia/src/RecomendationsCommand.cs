/*
 * Opens the help topic for this command's type through HelpProvider, and logs any failure and
 * reports it to the host as Failed.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Valbevel.RalraVia.Help;

namespace Valbevel.RalraVia
{
    /// <summary>
    /// Opens the plug-in's help at the topic its resources name.
    /// </summary>
    [TransactionAttribute(TransactionMode.Manual)]
    internal sealed class RecomendationsCommand : IExternalCommand
    {
        Result IExternalCommand.Execute(ExternalCommandData commandData,
                                        ref string message,
                                        ElementSet elements)
        {
            try
            {
                // Passing GetType() lets the help lookup go by this concrete command type.
                HelpProvider.ShowHelp(GetType());
            }
            catch (Exception e)
            {
                Logger.ErrorException("RecomendationsCommand.Execute", e);
                return Result.Failed;
            }

            return Result.Succeeded;
        }
    }
}
