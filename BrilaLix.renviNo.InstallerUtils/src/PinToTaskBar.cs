/*
 * Holds a VBScript template that pins a desktop shortcut to the taskbar; the three @@ placeholders
 * must be replaced before the script is run.
 */
namespace BrilaLix.renviNo.InstallerUtils
{
    public class PinToTaskBar
    {
        /// <summary>
        /// Only when the shortcut file exists does it invoke the verb named exactly "Pin to
        /// Tas&amp;kbar" on the desktop item whose name matches.
        /// </summary>
        public const string GENERICVBFILE = "Option Explicit\nDim ShellApp, FSO, Desktop\nSet ShellApp = CreateObject(\"Shell.Application\")\nSet FSO = CreateObject(\"Scripting.FileSystemObject\")\nSet Desktop =  ShellApp.NameSpace(\"@@DESKTOPFOLDER@@\")\nDim LnkFile\nLnkFile = \"@@SHORTCUTPATH@@\"\nIf(FSO.FileExists(LnkFile)) Then\nDim verb\nDim desktopImtes, item\nSet desktopImtes = Desktop.Items()\nFor Each item in desktopImtes\nIf (item.Name = \"@@SHORTCUTNAME@@\") Then\nFor Each verb in item.Verbs\nIf (verb.Name = \"Pin to Tas&kbar\") _\nThen\nverb.DoIt\nEnd If\nNext\nEnd If\nNext\nEnd If";
    }
}
