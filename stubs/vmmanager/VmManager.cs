/*
 * Stand-in for the product's VM managers HD-VmManager.exe and BstkVMMgr.exe (not part of this code), one
 * program under both names, working on the VM's files in the data folder that the registry names:
 *   factoryreset                               the Android VM's user disks (Data.vdi, SDCard.vdi) become empty
 *   modifyvm <vm> --memory <MB>                 the VM's descriptor <vm>.bstk gets the memory size
 * Exit code 0 on success, 1 when the arguments are wrong or the VM's files are missing.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using Microsoft.Win32;

namespace BrilaLix.Stubs.VmManager
{
    public static class VmManager
    {
        public static int Main(string[] args)
        {
            try
            {
                string dataDir = ((string)Registry.LocalMachine.OpenSubKey(@"Software\BrilaLix").GetValue("DataDir")).TrimEnd('\\');
                if (args.Length == 1 && args[0] == "factoryreset")
                {
                    foreach (string disk in new[] { "Data.vdi", "SDCard.vdi" })
                    {
                        File.WriteAllBytes(Path.Combine(dataDir, "Android", disk), new byte[0]);
                    }
                    Console.WriteLine("Factory reset of Android done");
                    return 0;
                }
                if (args.Length >= 2 && args[0] == "modifyvm")
                {
                    string vm = args[1].Trim('"');
                    string bstk = Path.Combine(dataDir, vm, vm + ".bstk");
                    XmlDocument doc = new XmlDocument();
                    doc.Load(bstk);
                    XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
                    ns.AddNamespace("v", "http://www.innotek.de/VirtualBox-settings");
                    for (int i = 2; i + 1 < args.Length; i += 2)
                    {
                        if (args[i] != "--memory")
                        {
                            Console.Error.WriteLine("Unknown option {0}", args[i]);
                            return 1;
                        }
                        doc.SelectSingleNode("//v:Hardware/v:Memory/@RAMSize", ns).Value = int.Parse(args[i + 1]).ToString();
                    }
                    doc.Save(bstk);
                    Console.WriteLine("Modified {0}: {1}", vm, string.Join(" ", args.Skip(2)));
                    return 0;
                }
                Console.Error.WriteLine("Usage: factoryreset | modifyvm <vm> --memory <MB>");
                return 1;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }
    }
}
