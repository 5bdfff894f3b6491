/*
 * Defines the installer's shared vocabulary: integer result codes, stage values for install and
 * uninstall progress, install status and type, and XmlSerializer mappings for part of the VM
 * settings file. SUCCESS and LAUNCH_BRILALIX_ON_SUCCESSFUL_INSTALLATION are the only non-negative
 * result codes, and every other result code is negative. VirtualBox maps the root element of the
 * settings file, while StorageControllers and AttachedDevice map nodes lower in the same document.
 * All three XML classes bind to one settings namespace, so XmlSerializer matches the elements of
 * an existing file.
 */
using System;
using System.Collections.Generic;

namespace BrilaLix.renviNo.InstallerUtils
{
    #region Enums
    /// <summary>
    /// Every value is explicit, so reordering members does not change any code. The values -1 and
    /// -49 have no name; casting such an int gives a value for which Enum.IsDefined returns false
    /// and ToString prints the bare number.
    /// </summary>
    public enum InstallerCodes
    {
        SUCCESS = 0,
        
        /// <summary>
        /// This value is non-negative like SUCCESS, so a test of code &gt;= 0 covers both members,
        /// while a test of code == 0 covers only SUCCESS.
        /// </summary>
        LAUNCH_BRILALIX_ON_SUCCESSFUL_INSTALLATION = 2,
        
        BS_COPYBRILALIXFOLDERS_FAILED = -2,

        BS_REGISTRY_CREATION_FAILED = -3,

        BS_REGISTRY_SYMLINK_FAILED = -4,

        BS_INPUTMAPPER_EXTRACTION_FAILED = -5,

        BS_INSTALL_DRIVER_FAILED = -6,

        BS_START_DRIVER_FAILED = -7,

        BS_INSTALL_ANDROID_SERVICE_FAILED = -8,

        BS_START_ANDROID_SERVICE_FAILED = -9,

        BS_INSTALL_LOGROTATOR_SERVICE_FAILED = -10,

        BS_START_LOGROTATOR_SERVICE_FAILED = -11,

        BS_INSTALL_UPDATER_SERVICE_FAILED = -12,

        BS_START_UPDATER_SERVICE_FAILED = -13,

        BS_RESERVE_HTTP_PORTS_FAILED = -14,

        BS_GAMEMANAGER_REGISTRY_CREATION_FAILED = -15,

        BS_GAMEMANAGER_DATA_COPY_FAILED = -16,

        BS_VERSION_DOWNGRADE = -17,

        BS_UPGRADE_FROM_GINGERBREAD_NOT_SUPPORTED = -18,

        BS_QUIT_EXE_FAILED_WHEN_UPGRADING = -19,

        BS_UNINSTALL_PREVIOUS_VERSION_FAILED = -20,

        BS_CREATE_CONTROL_PANEL_REGISTRY_FAILED = -21,

        BS_USER_FORM_CLOSE = -22,

        BS_UNHANDLED_THREAD_EXCEPTION = -23,

        BS_UNHANDLED_APPLICATION_EXCEPTION = -24,

        BS_CREATE_REGISTRY_BACKUP_FAILED = -25,

        BS_CREATE_INSTALLDIR_BACKUP_FAILED = -26,

        BS_CREATE_DATADIR_BACKUP_FAILED = -27,

        BS_CREATE_GAMEMANAGERDIR_BACKUP_FAILED = -28,

        BS_RESTORE_DATA_FAILED = -29,

        BS_SERVICE_MARKED_FOR_DELETION = -30,

        BS_INSUFFICIENT_PRIVILEGES = -31,

        BS_PLUS_FILE_MOVE_FAILED = -32,

        BS_START_ANDROID_PLUS_SERVICE_FAILED = -33,
        
        BS_CANT_USE_RECOVER_AND_PARTIAL = -34,

        BS_PARTIAL_UPGRADE_NO_ANDROID_FILES = -35,

        BS_ANDROID_VM_CLONE_FAILED = -36,
        
        BS_FAILED_TO_COPY_BSTKGLOBAL= -37,

        BS_DUMMY_ROLL_BACK = -38,
        
        BS_FAILED_IN_CLEANUP_WHILE_UPGRADE = -39,
        
        /// <summary>
        /// This member has no BS_ prefix, yet it sits inside the run from -2 to -45. The prefix
        /// alone therefore does not show which block a code belongs to.
        /// </summary>
        PROCESS_ALREADY_RUNNING = -40,
        
        BS_FAILED_TO_CREATE_BSTKGLOBAL = -41,

        BS_FAILED_TO_CREATE_VMCONFIG = -42,
        
        BS_PLUS_DRIVER_DOESNT_EXIST = -43,
        
        BS_DISK_SPACE_FULL = -44,

        BS_FORCED_ROLLBACK = -45,

        /// <summary>
        /// From here on the members drop the BS_ prefix and run from -46 to -58, skipping -49.
        /// </summary>
        WINXP64_UNSUPPORTED = -46,
        WINXPSP3_REQUIRED = -47,
        WINVISTASP2_REQUIRED = -48,
        INSUFFICIENT_PHYSICALMEMORY = -50,
        DX_UNSUPPORTED = -51,
        REGISTRY_EDITING_DISABLED = -52,
        DOTNET35_FULLREQUIRED = -53,
        DOTNET45_REQUIRED = -54,
        TEMP_FOLDER_PERMISSION = -55,
        INSUFFICIENT_DISKSPACE = -56,
        OTHER_EXCEPTION = -57,
        DX_UNSUPPORTED_BUT_ANOMALY_IN_VID_CONTROLLER = -58
    }
    /// <summary>
    /// CREATE_BRILALIX_REGISTRY and ROLLBACK_DELETE_SERVICE are both 50, so they are the same enum
    /// value. A switch cannot list both as cases, and ToString on 50 may return either name.
    /// </summary>
    public enum InstallerStages
    {
        PRE_INSTALL_CHECKS = 5,

        CREATE_BACKUP = 20,

        /// <summary>
        /// This value is 15, below CREATE_BACKUP's 20, although it is declared after it. Comparing
        /// stages by value therefore does not follow declaration order.
        /// </summary>
        ROLLBACK_CREATE_BACKUP_FAILED = 15,

        COPY_BRILALIX_FILES_FOLDERS = 35,

        CREATE_BRILALIX_REGISTRY = 50,

        CREATE_BRILALIX_SERVICES = 55,

        RESTORE_BRILALIX_BACKUP = 65,

        CREATE_SHORTCUTS = 90,

        ROLLBACK_DELETE_SERVICE = 50,

        ROLLBACK_DELETE_FILES_FOLDERS = 25
    };
    /// <summary>
    /// Unlike InstallerStages, these values rise in declaration order (5, 20, 45, 80) and none are
    /// shared.
    /// </summary>
    public enum UninstallationStages
    {
        STOPPING_BRILALIX = 5,

        BACKINGUP_BRILALIX_DATA = 20,

        REMOVING_BRILALIX_SERVICES = 45,

        REMOVING_BRILALIX_FOLDERS = 80
    };
    /// <summary>
    /// STARTED is 0, so an uninitialized field or default(InstallStatus) reads as STARTED.
    /// </summary>
    public enum InstallStatus
    {
        STARTED = 0,
        COMPLETED = 1,
        FAILED = 2
    };
    /// <summary>
    /// TI_INSTALL is 0, so it is the default of an InstallType field. The member names as spelled,
    /// PARTAIL_UPGRADE included, are the text that ToString and Enum.Parse use.
    /// </summary>
    public enum InstallType
    {
        TI_INSTALL = 0,
        INSTALL = 1,
        UNINSTALL = 2,
        UPGRADE = 3,
        PARTAIL_UPGRADE = 4
    };
    #endregion

    #region Classes
    //
    //  Following class defines XML structure for AttachedDevice node of the VM settings file
    //
    [System.Xml.Serialization.XmlRootAttribute("AttachedDevice", Namespace = "http://www.innotek.de/VirtualBox-settings")]
    public class AttachedDevice
    {
        /// <summary>
        /// This property is written as a child Image element in the settings namespace. When it is
        /// null, XmlSerializer leaves the element out, which matches the DVD entry in the sample
        /// that has no Image.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(Namespace = "http://www.innotek.de/VirtualBox-settings", ElementName = "Image")]
        public Image Image
        {
            get;
            set;
        }

        /// <summary>
        /// The attributes of this class are unqualified and held as strings, so values such as
        /// "false" or "1" round-trip as text and are never parsed. A null string leaves the
        /// attribute out of the output.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName = "passthrough")]
        public string Passthrough
        {
            get;
            set;
        }

        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName = "type")]
        public string Type
        {
            get;
            set;
        }

        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName = "hotpluggable")]
        public string HotPluggable
        {
            get;
            set;
        }


        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName = "port")]
        public string Port
        {
            get;
            set;
        }

        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName = "device")]
        public string Device
        {
            get;
            set;
        }
    }
    //
    // Example of this xml element : 
    //  <StorageControllers>
    //      <StorageController name="IDE Controller" type="PIIX4" PortCount="2" useHostIOCache="false" Bootable="true">
    //          <AttachedDevice passthrough="false" type="DVD" port="1" device="0"/>
    //          <AttachedDevice passthrough="false" type="HardDisk" port="0" device="0">
    //              <Image uuid="{f0950df4-fb3b-4ca5-b75a-2c9eb318e728}"/>
    //          </AttachedDevice>
    //      </StorageController>
    //  </StorageControllers>
    //
    [System.Xml.Serialization.XmlRootAttribute("StorageControllers", Namespace = "http://www.innotek.de/VirtualBox-settings")]
    public class StorageControllers
    {
        /// <summary>
        /// XmlElement on a List makes each item a repeated StorageController child directly under
        /// StorageControllers, with no wrapper element between them.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(Namespace = "http://www.innotek.de/VirtualBox-settings", ElementName = "StorageController")]
        public List<StorageController> StorageController
        {
            get;
            set;
        }
    }

    //
    // Example of this xml element : 
    // <VirtualBox xmlns="http://www.innotek.de/VirtualBox-settings" version="1.12-windows">
    //   <Machine uuid="{14faf451-c0cf-4898-96e6-519735f3a19b}" name="Android" OSType="Linux26" snapshotFolder="Snapshots">
    //      ....
    //      ....
    //          <StorageControllers>
    //              <StorageController name="IDE Controller" type="PIIX4" PortCount="2" useHostIOCache="false" Bootable="true">
    //                  <AttachedDevice passthrough="false" type="DVD" port="1" device="0"/>
    //                  <AttachedDevice passthrough="false" type="HardDisk" port="0" device="0">
    //                      <Image uuid="{f0950df4-fb3b-4ca5-b75a-2c9eb318e728}"/>
    //                  </AttachedDevice>
    //              </StorageController>
    //          </StorageControllers>
    //      ....
    //      ....
    //   </Machine>
    // </VirtualBox>
    //
    [System.Xml.Serialization.XmlRootAttribute("VirtualBox", Namespace = "http://www.innotek.de/VirtualBox-settings")]
    public class VirtualBox
    {
        /// <summary>
        /// Machine is the only child of the root that a property maps. Other child elements are
        /// skipped on read, so they are not present when this object is serialized again.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(Namespace = "http://www.innotek.de/VirtualBox-settings", ElementName = "Machine")]
        public Machine Machine
        {
            get;
            set;
        }

        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName = "xmlns")]
        public string Xmlns
        {
            get;
            set;
        }

        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName = "version")]
        public string Version
        {
            get;
            set;
        }
    }
    #endregion
}
