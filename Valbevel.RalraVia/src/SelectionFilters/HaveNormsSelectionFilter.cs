/*
 * Restricts interactive picking to elements for which SelectionModel.HaveElementsNorms returns
 * true, given the element's document and a one-item list holding its Id.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;
using Valbevel.RalraVia.Model;

namespace Valbevel.RalraVia.SelectionFilters
{
    public class HaveNormsSelectionFilter : ISelectionFilter
    {
        public bool AllowElement(Element elem)
        {
            // The element is tested alone; ignored elements do not count.
            if (SelectionModel.HaveElementsNorms(elem.Document, new List<ElementId> { elem.Id }, false))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Every reference is rejected, so only whole-element picks pass.
        /// </summary>
        public bool AllowReference(Reference refer, XYZ pos)
        {
            return false;
        }
    }
}
