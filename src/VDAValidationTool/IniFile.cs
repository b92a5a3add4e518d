/*
 * Reads, writes and deletes keys in one INI file through the Win32 private-profile functions,
 * using a stored path. A packed entry, [section]key=value, is built by PackSectionKeyValueEntry
 * and split by UnPackSectionKeyValueEntry, and the array form of Write passes the parts of each
 * entry that unpacks to the three-argument Write. The constructor only records in Error whether
 * the file exists. The subclass targets a file in the parent of the system folder and, without
 * administrator rights, hands its entries to IniWrite.exe started elevated.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace VDAValidationTool
{
    public class IniFile
    {
        private string filePath;
        private string _error;

        public IniFile(string filePath)
        {
            this.filePath = filePath;
            if (!System.IO.File.Exists(filePath))
            {
                Error = "File does not exist: " + filePath;
            }
            else
            {
                Error = "";
            }
        }

        [DllImport("kernel32")]
        private static extern int WritePrivateProfileString(string section, string key, string val, string filePath);

        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        [DllImport("kernel32")]
        private static extern int GetPrivateProfileInt(string section, string key, int def, string filePath);

        /// <summary>
        /// Passing a null value makes WritePrivateProfileString remove the key from its section.
        /// </summary>
        public void DeleteKey(string section, string key)
        {
            WritePrivateProfileString(section, key, null, filePath);
        }

        public void Write(string section, string key, string value)
        {
            Write(section, key, value, filePath);
        }

        public void Write(string section, string key, string value, string filePath)
        {
            WritePrivateProfileString(section, key, value, filePath);
        }

        public string PackSectionKeyValueEntry(string section, string key, string value)
        {
            return "[" + section + "]" + key + "=" + value;
        }

        public string[] UnPackSectionKeyValueEntry(string entry)
        {
            // The section stops at the first ']', the key at the first '=' and the value, which may
            // be empty, takes the rest, so "[S]K=a=b" gives S, K and a=b; an entry that fails the
            // pattern yields three empty strings.
            Regex rx = new Regex(@"\[(?<section>[^\]]+)\](?<key>[^=]+)=(?<value>.*)");
            Match match = rx.Match(entry);
            if (match.Success)
            {
                return new string[] { match.Groups["section"].Value, match.Groups["key"].Value, match.Groups["value"].Value };
            }
            return new string[] { "", "", "" };
        }

        public void Write(string[] sectionKeyValues)
        {
            foreach (string sectionKeyValue in sectionKeyValues)
            {
                string[] unpackedSectionKeyValueEntry = UnPackSectionKeyValueEntry(sectionKeyValue);
                if (unpackedSectionKeyValueEntry[1] == "")
                {
                    continue;
                }
                Write(unpackedSectionKeyValueEntry[0], unpackedSectionKeyValueEntry[1], unpackedSectionKeyValueEntry[2]);
            }
        }

        public string Read(string section, string key)
        {
            // Win32 fills at most 255 characters, so longer values come back cut short; a missing
            // key yields the empty default.
            StringBuilder retVal = new StringBuilder(255);
            GetPrivateProfileString(section, key, "", retVal, 255, filePath);
            return retVal.ToString();
        }

        /// <summary>
        /// A two-argument call binds to the string Read, since C# prefers the overload that needs
        /// no optional parameter, so def must be passed to reach this one.
        /// </summary>
        public int Read(string section, string key, int def = 0)
        {
            return GetPrivateProfileInt(section, key, def, filePath);
        }

        public string FilePath { get => filePath; set => filePath = value; }
        public string Error { get => _error; set => _error = value; }
        public bool IsError { get { return _error != ""; } }
    }

    public class WindowsSystemIniFile : IniFile
    {
        /// <summary>
        /// With the system folder at C:\Windows\System32 and name "win", the path becomes
        /// C:\Windows\win.ini.
        /// </summary>
        public WindowsSystemIniFile(string name) : base(System.IO.Directory.GetParent(Environment.GetFolderPath(Environment.SpecialFolder.System)) + "\\" + name + ".ini")
        {
        }

        public static bool IsAdministrator()
        {
            var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            var principal = new System.Security.Principal.WindowsPrincipal(identity);
            return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }

        private static string QuoteArgument(string argument)
        {
            // Follows Windows command-line parsing: backslashes before a quote are doubled and the
            // quote escaped, and trailing backslashes are doubled so they cannot escape the
            // closing quote; C:\dir\ becomes "C:\dir\\".
            string escaped = Regex.Replace(argument ?? string.Empty, @"(\\*)""", @"$1$1\""");
            escaped = Regex.Replace(escaped, @"(\\+)$", @"$1$1");
            return "\"" + escaped + "\"";
        }

        /// <summary>
        /// These methods hide the base ones rather than override them, so a call through an IniFile
        /// reference skips the rights check and writes directly.
        /// </summary>
        public new void Write(string section, string key, string value)
        {
            if (IsAdministrator())
            {
                base.Write(section, key, value);
            }
            else
            {
                string args = QuoteArgument(FilePath) + " " + QuoteArgument(PackSectionKeyValueEntry(section, key, value));
                var processInfo = new System.Diagnostics.ProcessStartInfo("IniWrite.exe", args)
                {
                    Verb = "runas"
                };
                // Process.Start returns once the elevated process starts, without waiting for it
                // to write.
                System.Diagnostics.Process.Start(processInfo);
            }
        }

        public new void Write(string[] sectionKeyValues)
        {
            if (IsAdministrator())
            {
                base.Write(sectionKeyValues);
            }
            else
            {
                string args = string.Empty;
                foreach (string sectionKeyValue in sectionKeyValues)
                {
                    if (!string.IsNullOrEmpty(args))
                    {
                        args += " ";
                    }
                    args += QuoteArgument(sectionKeyValue);
                }
                // The file path goes first, matching the order IniWrite reads; with an empty array
                // only the path is sent, and IniWrite prints its usage.
                args = QuoteArgument(FilePath) + " " + args;
                var processInfo = new System.Diagnostics.ProcessStartInfo("IniWrite.exe", args)
                {
                    Verb = "runas"
                };
                System.Diagnostics.Process.Start(processInfo);
            }
        }
    }
}
