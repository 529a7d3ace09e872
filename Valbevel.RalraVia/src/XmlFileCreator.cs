/*
 * Builds an in-memory XML description of a Revit document. The root "Document" element carries a
 * status, the file path, a timestamp, an identifier and optional metadata attributes. It also gets
 * an empty "Elements" child and, when available, a "Sections" child. If no identifier can be
 * obtained, the method logs this and returns null, so callers must check the result.
 */
namespace Valbevel.RalraVia;

using System;
using System.Xml;
using Autodesk.Revit.DB;
using Enumerations;
using RevitExtensions;
using Utils;

internal static class XmlFileCreator
{
    /// <summary>
    /// The identifier check happens after several attributes are already set, so on failure the
    /// partly built document is simply discarded.
    /// </summary>
    public static XmlDocument? CreateXmlDocument(
        Document revitDoc)
    {
        var xmlDocument = new XmlDocument();
        var xmlDeclaration = xmlDocument.CreateXmlDeclaration(
            "1.0",
            "windows-1251",
            null);
        xmlDocument.AppendChild(xmlDeclaration);

        var documentNode = xmlDocument.CreateElement("Document");
        xmlDocument.AppendChild(documentNode);

        documentNode.AddAttribute(
            "Status",
            XmlDocumentStatus.In.GetDescription());
        documentNode.AddAttribute("FileName", revitDoc.PathName);
        documentNode.AddAttribute("DateTime", DateTime.Now);
        var documentId = revitDoc.GetOrCreateDocumentId();
        if (documentId == string.Empty)
        {
            Logger.Info(
                nameof(XmlFileCreator) + "." + nameof(CreateXmlDocument),
                $"Не удалось получить уникальный идентификатор для документа: {revitDoc.PathName}");
            return null;
        }

        documentNode.AddAttribute("Id", documentId);
        string normBase = revitDoc.GetNormBase();
        // NormBase, BaseDate, PriceDate and LegalName are written only when non-empty, so missing
        // values produce no attribute rather than an empty one.
        if (!string.IsNullOrEmpty(normBase))
        {
            documentNode.AddAttribute("NormBase", normBase);
        }

        var baseDate = revitDoc.GetBaseDate();
        if (!string.IsNullOrEmpty(baseDate))
        {
            documentNode.AddAttribute("BaseDate", baseDate);
        }

        var priceDate = revitDoc.GetPriceDate();
        if (!string.IsNullOrEmpty(priceDate))
        {
            documentNode.AddAttribute("PriceDate", priceDate);
        }

        documentNode.AddAttribute("Version", "1.0");

        var legalName = revitDoc.GetLegalName();
        if (!string.IsNullOrEmpty(legalName))
        {
            documentNode.AddAttribute("LegalName", legalName);
        }

        // Elements is created empty here and receives no children in this method.
        documentNode.AddNode("Elements");

        var sections = revitDoc.GetSections();
        if (!string.IsNullOrEmpty(sections))
        {
            XmlNode sectionsNode = documentNode.AddNode("Sections");
            // Assigning InnerXml parses the sections string as markup, so it must be a well-formed
            // XML fragment, otherwise an XmlException is thrown.
            sectionsNode.InnerXml = sections;
        }

        return xmlDocument;
    }
}
