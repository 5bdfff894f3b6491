/*
 * Stand-in for Windows' reg.exe, working on Mono's registry:
 *   reg add <key> [/v <name> | /ve] [/t REG_SZ|REG_DWORD] [/d <data>] [/f]
 *   reg export <key> <file> [/y]      (the .reg text format, version 5.00, UTF-16)
 *   reg import <file>
 * Keys start with HKLM, HKCU or HKEY_LOCAL_MACHINE. Exit code 0 on success, 1 on an error.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;

namespace BrilaLix.Stubs.Reg
{
    public static class Reg
    {
        private static readonly Dictionary<string, RegistryKey> sRoots = new Dictionary<string, RegistryKey>(StringComparer.OrdinalIgnoreCase)
        {
            { "HKLM", Registry.LocalMachine }, { "HKEY_LOCAL_MACHINE", Registry.LocalMachine },
            { "HKCU", Registry.CurrentUser },
        };

        public static int Main(string[] args)
        {
            try
            {
                if (args.Length < 2)
                {
                    return Fail("Invalid syntax.");
                }
                switch (args[0].ToLowerInvariant())
                {
                    case "add": return Add(args);
                    case "export": return args.Length < 3 ? Fail("Invalid syntax.") : Export(args[1], args[2]);
                    case "import": return Import(args[1]);
                    default: return Fail("Invalid key name.");
                }
            }
            catch (Exception e)
            {
                return Fail(e.Message);
            }
        }

        private static int Fail(string message)
        {
            Console.Error.WriteLine("ERROR: " + message);
            return 1;
        }

        private static string Option(string[] args, string name)
        {
            int idx = Array.FindIndex(args, a => a.Equals(name, StringComparison.OrdinalIgnoreCase));
            return idx >= 0 && idx + 1 < args.Length ? args[idx + 1] : null;
        }

        private static bool Flag(string[] args, string name)
        {
            return args.Any(a => a.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        private static RegistryKey Root(string path, out string subKey)
        {
            int idx = path.IndexOf('\\');
            string root = idx < 0 ? path : path.Substring(0, idx);
            subKey = idx < 0 ? "" : path.Substring(idx + 1).Trim('\\');
            RegistryKey key;
            if (!sRoots.TryGetValue(root, out key))
            {
                throw new ArgumentException("Invalid key name.");
            }
            return key;
        }

        private static RegistryKey Open(string path, bool create)
        {
            string subKey;
            RegistryKey root = Root(path, out subKey);
            if (subKey == "")
            {
                return root;
            }
            return create ? root.CreateSubKey(subKey) : root.OpenSubKey(subKey, true);
        }

        private static int Add(string[] args)
        {
            using (RegistryKey key = Open(args[1], true))
            {
                string name = Flag(args, "/ve") ? "" : Option(args, "/v");
                if (name == null)
                {
                    Console.WriteLine("The operation completed successfully.");
                    return 0;
                }
                string type = (Option(args, "/t") ?? "REG_SZ").ToUpperInvariant();
                string data = Option(args, "/d") ?? "";
                switch (type)
                {
                    case "REG_SZ": key.SetValue(name, data, RegistryValueKind.String); break;
                    case "REG_DWORD": key.SetValue(name, int.Parse(data), RegistryValueKind.DWord); break;
                    default: return Fail("Invalid type.");
                }
            }
            Console.WriteLine("The operation completed successfully.");
            return 0;
        }

        private static int Export(string path, string file)
        {
            string subKey;
            RegistryKey root = Root(path, out subKey);
            using (RegistryKey key = subKey == "" ? root : root.OpenSubKey(subKey))
            {
                if (key == null)
                {
                    return Fail("The system was unable to find the specified registry key or value.");
                }
                StringBuilder text = new StringBuilder("Windows Registry Editor Version 5.00\r\n\r\n");
                string rootName = sRoots.First(p => p.Value == root && p.Key.StartsWith("HKEY_")).Key;
                ExportKey(key, rootName + (subKey == "" ? "" : "\\" + subKey), text);
                File.WriteAllText(file, text.ToString(), Encoding.Unicode);
            }
            Console.WriteLine("The operation completed successfully.");
            return 0;
        }

        private static void ExportKey(RegistryKey key, string path, StringBuilder text)
        {
            text.AppendFormat("[{0}]\r\n", path);
            foreach (string name in key.GetValueNames())
            {
                text.Append(name == "" ? "@" : Quote(name)).Append('=').Append(Encode(key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames), key.GetValueKind(name))).Append("\r\n");
            }
            text.Append("\r\n");
            foreach (string name in key.GetSubKeyNames())
            {
                using (RegistryKey sub = key.OpenSubKey(name))
                {
                    ExportKey(sub, path + "\\" + name, text);
                }
            }
        }

        private static string Quote(string text)
        {
            return "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        private static string Hex(byte[] bytes)
        {
            return string.Join(",", bytes.Select(b => b.ToString("x2")));
        }

        private static string Encode(object value, RegistryValueKind kind)
        {
            switch (kind)
            {
                case RegistryValueKind.DWord: return "dword:" + unchecked((uint)(int)value).ToString("x8");
                case RegistryValueKind.MultiString: return "hex(7):" + Hex(Encoding.Unicode.GetBytes(string.Concat(((string[])value).Select(s => s + "\0")) + "\0"));
                default: return Quote(value.ToString());
            }
        }

        private static int Import(string file)
        {
            RegistryKey key = null;
            string pending = "";
            foreach (string raw in File.ReadAllLines(file))
            {
                string line = pending + raw.Trim();
                if (line.EndsWith("\\") && !line.EndsWith("\"\\"))
                {
                    pending = line.Substring(0, line.Length - 1);
                    continue;
                }
                pending = "";
                if (line.StartsWith("["))
                {
                    key = Open(line.Substring(1, line.Length - 2), true);
                }
                else if (key != null && (line.StartsWith("\"") || line.StartsWith("@=")))
                {
                    string name;
                    int end;
                    if (line.StartsWith("@="))
                    {
                        name = "";
                        end = 1;
                    }
                    else
                    {
                        name = ReadQuoted(line, out end);
                    }
                    Decode(key, name, line.Substring(end + 1));
                }
            }
            Console.WriteLine("The operation completed successfully.");
            return 0;
        }

        /// <summary>
        /// The quoted text at the start of line, unescaped; end is the index of its closing quote.
        /// </summary>
        private static string ReadQuoted(string line, out int end)
        {
            StringBuilder text = new StringBuilder();
            int i = 1;
            for (; line[i] != '"'; i++)
            {
                if (line[i] == '\\')
                {
                    i++;
                }
                text.Append(line[i]);
            }
            end = i + 1;
            return text.ToString();
        }

        private static void Decode(RegistryKey key, string name, string data)
        {
            int end;
            if (data.StartsWith("\""))
            {
                key.SetValue(name, ReadQuoted(data, out end), RegistryValueKind.String);
            }
            else if (data.StartsWith("dword:"))
            {
                key.SetValue(name, unchecked((int)uint.Parse(data.Substring(6), NumberStyles.HexNumber)), RegistryValueKind.DWord);
            }
            else
            {
                // hex(7): a multi-string, UTF-16 with a NUL after each string and one more at the end.
                byte[] bytes = data.Substring(data.IndexOf(':') + 1).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(b => Convert.ToByte(b.Trim(), 16)).ToArray();
                key.SetValue(name, Encoding.Unicode.GetString(bytes).TrimEnd('\0').Split('\0'), RegistryValueKind.MultiString);
            }
        }
    }
}
