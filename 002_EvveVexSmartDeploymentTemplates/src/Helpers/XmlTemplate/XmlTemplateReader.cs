/*
 * Defines the XML shape of a server configuration template for XmlSerializer. A server has a name
 * attribute and nested arrays of network adapters and Fibre Channel ports. Properties marked
 * XmlAttribute are read from attributes, and the rest are read as child elements. HciServer adds a
 * cache size attribute on top of SsvServer.
 */
using System;
using System.Xml.Serialization;

namespace EvveVex.SmartDeployment.Templates.Helpers.XmlTemplate
{
    public class XmlConfigurationTemplate
    {
        public string InstallerPath { get; set; }
    }

    public class NetworkAdapter
    {
        [XmlAttribute]
        public string PhysicalName { get; set; }

        [XmlAttribute]
        public bool DHCP { get; set; }

        /// <summary>
        /// Addresses are kept as raw strings, so nothing here checks their format.
        /// </summary>
        [XmlAttribute]
        public string IP { get; set; }

        [XmlAttribute]
        public string Mask { get; set; }

        [XmlAttribute]
        public string Gateway { get; set; }

        [XmlAttribute]
        public string DNS { get; set; }

        [XmlAttribute]
        public bool Mirror { get; set; }

        [XmlAttribute]
        public bool FrontEnd { get; set; }
    }

    public class FibreChannel
    {
        [XmlAttribute]
        public string PhysicalName { get; set; }

        [XmlAttribute]
        public bool Mirror { get; set; }

        [XmlAttribute]
        public bool FrontEnd { get; set; }

        [XmlAttribute]
        public bool BackEnd { get; set; }
    }

    public class SsvServer
    {
        [XmlAttribute]
        public String Name { get; set; }

        /// <summary>
        /// Arrays are read as a wrapper element with one child per item. If the element is missing,
        /// the property is left null.
        /// </summary>
        public NetworkAdapter[] NetworkAdapters { get; set; }

        public FibreChannel[] FibreChannels { get; set; }
    }

    /// <summary>
    /// The cache size is an Int32 attribute, so a non-numeric value makes deserialization fail.
    /// </summary>
    public class HciServer : SsvServer
    {
        [XmlAttribute]
        public Int32 CacheSizeGB { get; set; }
    }
}
