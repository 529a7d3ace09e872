/*
 * Extension methods for System.Xml nodes. They read attributes as raw strings or as converted
 * IConvertible values, set attributes, and find or append child elements. The typed readers are
 * built on the string reader, and FindOrCreateChildNode combines the search and the append.
 */
using System;
using System.Xml;

namespace Valbevel.RalraVia
{
    public static class XmlExtensions
    {
        #region GetAttributeValue

        /// <summary>
        /// Получение значения атрибута XML ноды. Если его нет, то вернется исключение
        /// </summary>
        public static TValue GetAttributeValue<TValue>(this XmlNode node, string attributeName) where TValue : IConvertible
        {
            // An empty attribute is treated like a missing one and throws. Conversion uses
            // Convert.ChangeType with the current culture, so a malformed value surfaces as the
            // conversion's own exception.
            string value = GetAttributeValue(node, attributeName);
            if (string.IsNullOrEmpty(value)) throw new Exception(string.Format("Attribute '{0}' is not exist!", attributeName));

            return (TValue)Convert.ChangeType(value, typeof(TValue));
        }

        /// <summary>
        /// Попытка вытащить значения атрибута XML ноды. Если его нет, то возвращается false.
        /// </summary>
        public static bool TryGetAttributeValue<TValue>(this XmlNode node, string attributeName, out TValue value) where TValue : IConvertible
        {
            // Never throws on missing or unconvertible values: both return false with value set to
            // default, and conversion errors are also logged. Example: attribute "abc" read as int
            // logs a FormatException and returns false with 0.
            try
            {
                string str = GetAttributeValue(node, attributeName);
                if (!string.IsNullOrEmpty(str))
                {
                    value = (TValue)Convert.ChangeType(str, typeof(TValue));
                    return true;
                }

                value = default;
                return false;
            }
            catch(Exception ex)
            {
                Logger.ErrorException("XmlExtensions.TryGetAttributeValue", $"AttributeName = {attributeName}", ex);
                value = default;
                return false;
            }
        }

        /// <summary>
        /// Получение значения атрибута XML ноды. Если его нет, то вернется null
        /// </summary>
        public static string GetAttributeValue(this XmlNode node, string attributeName)
        {
            // A null node, a node type without attributes, or a missing attribute all return null;
            // an attribute that is present but empty returns an empty string.
            if (node == null || node.Attributes == null) return null;

            XmlAttribute attribute = node.Attributes[attributeName];
            if (attribute != null)
                return attribute.Value;

            return null;
        }

        #endregion  //GetAttributeValue

        /// <summary>
        /// Добавление атрибута или установка нового значения ему
        /// </summary>
        public static void AddAttribute(this XmlNode node, string attributeName, object attributeValue)
        {
            // Overwrites an existing attribute in place or appends a new one. The value is stored
            // through ToString, so attributeValue must not be null, and the node must belong to a
            // document for CreateAttribute to work.
            XmlAttribute attr = node.Attributes[attributeName];
            if (attr == null)
            {
                attr = node.OwnerDocument.CreateAttribute(attributeName);
                node.Attributes.Append(attr);
            }
            attr.InnerText = attributeValue.ToString();
        }

        /// <summary>
        /// Поиск дочерней ноды по ее названию
        /// </summary>
        public static XmlNode FindChildNodeByName(this XmlNode parentNode, string nodeName)
        {
            // Scans only direct children, comparing names ordinally and ignoring case; the first
            // match wins. Example: with children Item and ITEM, a search for item returns Item.
            for (int i = 0; i < parentNode.ChildNodes.Count; i++)
            {
                if (string.Equals(parentNode.ChildNodes[i].Name, nodeName, StringComparison.OrdinalIgnoreCase))
                {
                    return parentNode.ChildNodes[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Добавление в ноду дочерней
        /// </summary>
        public static XmlNode AddNode(this XmlNode parentNode, string name)
        {
            // The element is created through the parent's owner document and appended as the last
            // child; this needs a node inside a document, since an XmlDocument's own OwnerDocument
            // is null.
            XmlElement newElement = parentNode.OwnerDocument.CreateElement(name);
            return parentNode.AppendChild(newElement);
        }

        public static XmlNode FindOrCreateChildNode(this XmlNode parentNode, string childNodeName)
        {
            // Returns the first case-insensitive match if there is one; otherwise appends a new
            // child with the exact given name.
            return parentNode.FindChildNodeByName(childNodeName) ?? parentNode.AddNode(childNodeName);
        }
    }
}
