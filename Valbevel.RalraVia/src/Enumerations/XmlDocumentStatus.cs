/*
 * Status of an XML document: Invalid, In or Out, with the In and Out labels matching their names.
 */
using System.ComponentModel;

namespace Valbevel.RalraVia.Enumerations
{
    public  enum XmlDocumentStatus
    {
        [Description("")]Invalid,
        [Description("In")]In,
        [Description("Out")]Out
    }
}
