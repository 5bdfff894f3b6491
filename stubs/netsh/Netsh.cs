/*
 * Stand-in for Windows' netsh.exe: the two contexts the programs use, kept where Windows keeps them.
 *   http add|delete urlacl url=<url> [user=<user>]      HKLM\SYSTEM\CurrentControlSet\Services\HTTP\Parameters\UrlAclInfo,
 *                                                       a value a reservation: the URL, with the SDDL that grants it
 *   advfirewall firewall add rule name=<n> dir=<in|out> action=<allow|block> [program=<exe>] [enable=yes|no]
 *   advfirewall firewall delete rule name=<n>           ...\SharedAccess\Parameters\FirewallPolicy\FirewallRules,
 *                                                       a value a rule: "v2.10|Action=..|Active=..|Dir=..|App=..|Name=..|"
 * Exit code 0 on success, 1 when nothing matches or the arguments are wrong.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace BrilaLix.Stubs.Netsh
{
    public static class Netsh
    {
        private const string UrlAclKey = @"SYSTEM\CurrentControlSet\Services\HTTP\Parameters\UrlAclInfo";
        private const string FirewallKey = @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\FirewallRules";

        public static int Main(string[] args)
        {
            Dictionary<string, string> options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            List<string> words = new List<string>();
            foreach (string arg in args)
            {
                int idx = arg.IndexOf('=');
                if (idx > 0)
                {
                    options[arg.Substring(0, idx)] = arg.Substring(idx + 1).Trim('"');
                }
                else
                {
                    words.Add(arg.ToLowerInvariant());
                }
            }
            string command = string.Join(" ", words);
            using (RegistryKey urlAcl = Registry.LocalMachine.CreateSubKey(UrlAclKey))
            using (RegistryKey firewall = Registry.LocalMachine.CreateSubKey(FirewallKey))
            {
                string url, name, user, program, dir, action, enable;
                switch (command)
                {
                    case "http add urlacl":
                        if (!options.TryGetValue("url", out url))
                        {
                            return Fail("The parameter url is missing.");
                        }
                        if (urlAcl.GetValue(url) != null)
                        {
                            return Fail("URL reservation add failed, Error: 183\nCannot create a file when that file already exists.");
                        }
                        options.TryGetValue("user", out user);
                        urlAcl.SetValue(url, "user=" + (user ?? "Everyone") + ";D:(A;;GX;;;WD)");
                        Console.WriteLine("URL reservation successfully added");
                        return 0;
                    case "http delete urlacl":
                        if (!options.TryGetValue("url", out url) || urlAcl.GetValue(url) == null)
                        {
                            return Fail("URL reservation delete failed, Error: 2\nThe system cannot find the file specified.");
                        }
                        urlAcl.DeleteValue(url);
                        Console.WriteLine("URL reservation successfully deleted");
                        return 0;
                    case "advfirewall firewall add rule":
                        if (!options.TryGetValue("name", out name) || !options.TryGetValue("dir", out dir) || !options.TryGetValue("action", out action))
                        {
                            return Fail("A specified value is not valid.");
                        }
                        options.TryGetValue("program", out program);
                        bool active = !options.TryGetValue("enable", out enable) || enable.Equals("yes", StringComparison.OrdinalIgnoreCase);
                        string rule = string.Format("v2.10|Action={0}|Active={1}|Dir={2}|{3}Name={4}|", Capital(action), active ? "TRUE" : "FALSE",
                            Capital(dir), program == null ? "" : "App=" + program + "|", name);
                        firewall.SetValue("{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}", rule);
                        Console.WriteLine("Ok.");
                        return 0;
                    case "advfirewall firewall delete rule":
                        if (!options.TryGetValue("name", out name))
                        {
                            return Fail("A specified value is not valid.");
                        }
                        int deleted = 0;
                        foreach (string id in firewall.GetValueNames())
                        {
                            if (((firewall.GetValue(id) as string) ?? "").Contains("|Name=" + name + "|"))
                            {
                                firewall.DeleteValue(id);
                                deleted++;
                            }
                        }
                        if (deleted == 0)
                        {
                            return Fail("No rules match the specified criteria.");
                        }
                        Console.WriteLine("Deleted {0} rule(s).\nOk.", deleted);
                        return 0;
                    default:
                        return Fail("The following command was not found: " + string.Join(" ", args) + ".");
                }
            }
        }

        private static string Capital(string word)
        {
            return char.ToUpperInvariant(word[0]) + word.Substring(1).ToLowerInvariant();
        }

        private static int Fail(string message)
        {
            Console.WriteLine(message);
            return 1;
        }
    }
}
