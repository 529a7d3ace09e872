// Stand-in for the host's API (in-memory): references to elements (also into linked documents),
// points, export ids.
using System;
using System.Security.Cryptography;
using System.Text;

namespace Autodesk.Revit.DB
{
    public class XYZ
    {
        public XYZ(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }

        public double Y { get; }

        public double Z { get; }
    }

    /// <summary>
    /// A reference to a whole element; a link reference points at the link instance and holds the
    /// id of the element in the linked document.
    /// </summary>
    public class Reference
    {
        public Reference(Element element)
        {
            ElementId = element.Id;
            LinkedElementId = ElementId.InvalidElementId;
        }

        private Reference(ElementId elementId, ElementId linkedElementId)
        {
            ElementId = elementId;
            LinkedElementId = linkedElementId;
        }

        public ElementId ElementId { get; }

        public ElementId LinkedElementId { get; }

        /// <summary>
        /// This reference (to an element of the link's document) as seen from the host document.
        /// </summary>
        public Reference CreateLinkReference(RevitLinkInstance revitLinkInstance)
        {
            return new Reference(revitLinkInstance.Id, ElementId);
        }
    }

    public static class ExportUtils
    {
        /// <summary>
        /// A guid that stays the same for the element of this document.
        /// </summary>
        public static Guid GetExportId(Document document, ElementId elementId)
        {
            var element = document.GetElement(elementId);
            using (var md5 = MD5.Create())
            {
                var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(document.DocumentGuid.ToString("N") + "/" + element.UniqueId));
                return new Guid(hash);
            }
        }
    }
}
