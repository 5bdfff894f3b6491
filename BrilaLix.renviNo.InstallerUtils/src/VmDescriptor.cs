/*
 * XmlSerializer mappings for the remaining nodes of the VM settings file, beside those in Interfaces.cs:
 * Machine (the VM itself), StorageController and Image, as the sample there shows them, with only what
 * the upgrade reads (the uuids and the storage tree). All bind to the same settings namespace; attributes
 * are unqualified strings.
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

        [XmlElement(Namespace = "http://www.innotek.de/VirtualBox-settings", ElementName = "StorageControllers")]
        public StorageControllers StorageControllers { get; set; }
    }

    [XmlRoot("StorageController", Namespace = "http://www.innotek.de/VirtualBox-settings")]
    public class StorageController
    {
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
