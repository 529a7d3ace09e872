/*
 * Holds the plugin's XML-serialized settings: the interop mode is written as a root attribute, and
 * the database type, connection string and password as elements.
 */
using System;
using System.Xml.Serialization;
using Valbevel.Common5d.Infrastructure.Enums;

namespace Valbevel.RalraVia
{
    [Serializable, XmlRoot]
    public class Settings
    {
        [XmlAttribute]
        public NormsInteropType Interop5dType { get; set; }
        public Database5dType Db5dType { get; set; }
        public string Db5dConnectionString { get; set; }
        public string Db5dPwd { get; set; }
    }
}
