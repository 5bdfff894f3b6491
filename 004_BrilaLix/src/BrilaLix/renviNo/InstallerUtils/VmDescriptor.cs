/*
 * XmlSerializer mappings for the remaining nodes of the VM settings file, beside those in Interfaces.cs:
 * Machine (the VM itself), StorageController and Image, as the sample there shows them. All bind to the
 * same settings namespace; attributes are unqualified strings.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace BrilaLix.renviNo.InstallerUtils
{
    [XmlRoot("Machine", Namespace = "http://www.innotek.de/VirtualBox-settings")]
    public class Machine
    {
        [XmlAttribute(AttributeName = "uuid")]
        public string Uuid { get; set; }

        [XmlAttribute(AttributeName = "name")]
        public string Name { get; set; }

        [XmlAttribute(AttributeName = "OSType")]
        public string OSType { get; set; }

        [XmlAttribute(AttributeName = "snapshotFolder")]
        public string SnapshotFolder { get; set; }

        [XmlElement(Namespace = "http://www.innotek.de/VirtualBox-settings", ElementName = "StorageControllers")]
        public StorageControllers StorageControllers { get; set; }
    }

    [XmlRoot("StorageController", Namespace = "http://www.innotek.de/VirtualBox-settings")]
    public class StorageController
    {
        [XmlAttribute(AttributeName = "name")]
        public string Name { get; set; }

        [XmlAttribute(AttributeName = "type")]
        public string Type { get; set; }

        [XmlAttribute(AttributeName = "PortCount")]
        public string PortCount { get; set; }

        [XmlAttribute(AttributeName = "useHostIOCache")]
        public string UseHostIOCache { get; set; }

        [XmlAttribute(AttributeName = "Bootable")]
        public string Bootable { get; set; }

        [XmlElement(Namespace = "http://www.innotek.de/VirtualBox-settings", ElementName = "AttachedDevice")]
        public List<AttachedDevice> AttachedDevice { get; set; }
    }

    [XmlRoot("Image", Namespace = "http://www.innotek.de/VirtualBox-settings")]
    public class Image
    {
        [XmlAttribute(AttributeName = "uuid")]
        public string Uuid { get; set; }
    }
}
