/*
 * Reads, writes and removes this app's registry entries under HKEY_CURRENT_USER. These are the
 * uninstall key, the start-at-sign-in value under Run, and a named key below SyncRootManager, plus
 * two static helpers for any string value in that hive. Before removal, the Run value or a
 * SyncRootManager key can be turned into .reg text by Quote, Hex and AppendKey and saved by
 * WriteReg, ready for the `reg import` commands RestoreText builds. The registry operations catch
 * exceptions and report failure as false or null rather than throwing. WriteRun, DeleteRun and
 * RemoveSyncRootKey confirm their outcome by reading the registry again afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Microsoft.Win32;
using SolviDor.App.Host;
using SolviDor.App.Native;

namespace SolviDor.App.Setup
{
    // Setup's own registry operations under HKEY_CURRENT_USER: the uninstall entry, the
    // start-at-sign-in entry, and the SyncRootManager key, which can be saved aside as a .reg
    // file before it is removed. Key and value names come from AppIdentity.
    internal sealed class RegistryOps
    {
        /// <summary>
        /// Both roots are relative to HKEY_CURRENT_USER, and every path below is formed by
        /// appending a backslash and one leaf name to one of them.
        /// </summary>
        public const string UninstallRoot = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
        public const string SyncRootManagerPath = @"Software\Microsoft\Windows\CurrentVersion\Explorer\SyncRootManager";

        /// <summary>
        /// Written into each .reg section header; every key here is opened through
        /// Registry.CurrentUser, so importing the file puts the data back in the same hive.
        /// </summary>
        private const string HiveName = "HKEY_CURRENT_USER";

        /// <summary>
        /// Supplies the uninstall key name and the Run value name, so the instance methods address
        /// only this product's entries.
        /// </summary>
        private readonly AppIdentity _identity;

        public RegistryOps(AppIdentity identity)
        {
            _identity = identity;
        }

        /// <summary>
        /// For example, an UninstallKeyName of Demo gives
        /// Software\Microsoft\Windows\CurrentVersion\Uninstall\Demo.
        /// </summary>
        private string UninstallPath
        {
            get { return UninstallRoot + "\\" + _identity.UninstallKeyName; }
        }

        // Replaces the uninstall key whole: whatever it held before is removed, then every value
        // is written, integers as DWORDs and everything else as strings.
        public bool WriteUninstall(IDictionary<string, object> values)
        {
            try
            {
                // The missing-key flag is false, so a first install with no key is not an error;
                // deleting before creating means values from an earlier write cannot survive
                // beside the new set.
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(UninstallPath, false);
                using (RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(UninstallPath))
                {
                    if (key == null)
                    {
                        return false;
                    }
                    foreach (KeyValuePair<string, object> pair in values)
                    {
                        // Only a boxed int becomes a DWORD; anything else, long or bool included,
                        // is stored as its invariant-culture string, so true becomes "True" and a
                        // null value becomes an empty string.
                        if (pair.Value is int)
                        {
                            key.SetValue(pair.Key, (int)pair.Value, RegistryValueKind.DWord);
                        }
                        else
                        {
                            key.SetValue(pair.Key,
                                Convert.ToString(pair.Value, CultureInfo.InvariantCulture),
                                RegistryValueKind.String);
                        }
                    }
                }
                // Reached only after every value is set; an exception midway returns false and
                // leaves the key holding just the values written so far.
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns null both when the key is absent and when reading fails, and an empty dictionary
        /// when the key exists with no values.
        /// </summary>
        public IDictionary<string, object> ReadUninstall()
        {
            try
            {
                using (RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(UninstallPath))
                {
                    if (key == null)
                    {
                        return null;
                    }
                    Dictionary<string, object> values = new Dictionary<string, object>();
                    foreach (string name in key.GetValueNames())
                    {
                        object raw = key.GetValue(name);
                        // DWORDs come back as boxed ints and every other kind as a string, the
                        // same two forms WriteUninstall stores.
                        values[name] = raw is int ? raw
                            : Convert.ToString(raw, CultureInfo.InvariantCulture);
                    }
                    return values;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Also true when the key was never there, because the missing-key flag is false.
        /// </summary>
        public bool DeleteUninstall()
        {
            try
            {
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(UninstallPath, false);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Creates the Run key if needed and reports success only when ReadRun then returns exactly
        /// the same command under ordinal comparison.
        /// </summary>
        public bool WriteRun(string command)
        {
            try
            {
                using (RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
                           @"Software\Microsoft\Windows\CurrentVersion\Run"))
                {
                    if (key == null)
                    {
                        return false;
                    }
                    key.SetValue(_identity.RunValueName, command, RegistryValueKind.String);
                }
                return string.Equals(ReadRun(), command, StringComparison.Ordinal);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public string ReadRun()
        {
            try
            {
                using (RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                           @"Software\Microsoft\Windows\CurrentVersion\Run"))
                {
                    // The `as` cast makes a value of a non-string kind, such as a DWORD, read as
                    // null, the same as a missing value.
                    return key == null ? null : key.GetValue(_identity.RunValueName) as string;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Opened writable; a missing key or value is no error, and success means ReadRun finds no
        /// value afterwards.
        /// </summary>
        public bool DeleteRun()
        {
            try
            {
                using (RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                           @"Software\Microsoft\Windows\CurrentVersion\Run", true))
                {
                    if (key != null) key.DeleteValue(_identity.RunValueName, false);
                }
                return ReadRun() == null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // Exports this product's Run value to `folder` when it already holds something different,
        // returning the export's path, or null when there is nothing to export (no value, or the
        // same command). `failed` tells a failed export apart from one that was not needed.
        public string ExportRunValueIfDifferent(string folder, string command, out bool failed)
        {
            failed = false;
            string existing = ReadRun();
            // Ordinal comparison, so a value differing only in letter case still counts as
            // different and is exported.
            if (existing == null || string.Equals(existing, command, StringComparison.Ordinal))
            {
                return null;
            }
            try
            {
                StringBuilder text = new StringBuilder();
                text.Append("Windows Registry Editor Version 5.00\r\n\r\n");
                text.Append("[" + HiveName + "\\Software\\Microsoft\\Windows\\CurrentVersion\\Run]\r\n");
                // For a value named App holding C:\p\a.exe this line reads "App"="C:\\p\\a.exe".
                text.Append(Quote(_identity.RunValueName) + "=" + Quote(existing) + "\r\n");
                // The file name is fixed, so a later export into the same folder overwrites the
                // earlier one.
                string path = Path.Combine(folder, "run-value.reg");
                // A size mismatch reported by WriteReg and an exception both end in FailWith, so
                // the caller gets null with failed set to true.
                return WriteReg(path, text.ToString()) ? path : FailWith(out failed);
            }
            catch (Exception)
            {
                return FailWith(out failed);
            }
        }

        /// <summary>
        /// Sets the flag and yields null in one expression, which lets it sit inside the
        /// conditional above.
        /// </summary>
        private static string FailWith(out bool failed)
        {
            failed = true;
            return null;
        }

        // Whether a registry key name is a single leaf rather than a path: neither separator
        // may appear in it.
        private static bool ValidKeyName(string name)
        {
            // For example Demo passes while an empty or blank name, a\b and a/b fail, so paths
            // built from the name stay exactly one level below SyncRootManager.
            return !string.IsNullOrWhiteSpace(name) && name.IndexOf('\\') < 0 && name.IndexOf('/') < 0;
        }

        public bool SyncRootKeyExists(string keyName)
        {
            if (!ValidKeyName(keyName)) { return false; }
            try
            {
                using (RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                           SyncRootManagerPath + "\\" + keyName))
                {
                    return key != null;
                }
            }
            catch (Exception) { return false; }
        }

        // Returns the exported .reg path, or null when the key is absent or could not be saved.
        public string ExportSyncRootKey(string keyName, string folder)
        {
            // The whole subtree is written, each key's values before its subkeys, with section
            // paths relative to HKEY_CURRENT_USER.
            if (!ValidKeyName(keyName)) { return null; }
            try
            {
                string subKey = SyncRootManagerPath + "\\" + keyName;
                using (RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(subKey))
                {
                    if (key == null)
                    {
                        return null;
                    }
                    StringBuilder text = new StringBuilder();
                    text.Append("Windows Registry Editor Version 5.00\r\n\r\n");
                    AppendKey(text, key, subKey);
                    // The file name does not depend on keyName, so exporting two keys into one
                    // folder leaves only the last.
                    string path = Path.Combine(folder, "beta-sync-root-key.reg");
                    return WriteReg(path, text.ToString()) ? path : null;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        public bool RemoveSyncRootKey(string keyName)
        {
            if (!ValidKeyName(keyName)) { return false; }
            try
            {
                // Removes the key and all its subkeys; an absent key is no error, so removing
                // twice still returns true.
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(SyncRootManagerPath + "\\" + keyName, false);
                // Success is judged by the key no longer opening, not by the delete call
                // returning.
                return !SyncRootKeyExists(keyName);
            }
            catch (Exception)
            {
                return false;
            }
        }

        // Writes a string value under a subkey of CurrentUser, creating the subkey if needed.
        public static bool WriteCurrentUserValue(string subKeyPath, string valueName, string value,
                                                 bool expandable = false)
        {
            // A null or blank path is refused; a null value name writes the key's default value,
            // and a null value stores an empty string, as REG_EXPAND_SZ when expandable is true
            // and REG_SZ otherwise.
            if (string.IsNullOrWhiteSpace(subKeyPath))
            {
                return false;
            }
            try
            {
                using (RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(subKeyPath))
                {
                    if (key == null)
                    {
                        return false;
                    }
                    key.SetValue(valueName ?? string.Empty, value ?? string.Empty,
                        expandable ? RegistryValueKind.ExpandString : RegistryValueKind.String);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // Writes a string value only under a subkey that already exists; an absent subkey is
        // never created.
        public static bool WriteExistingCurrentUserValue(string subKeyPath, string valueName,
                                                         string value, bool expandable = false)
        {
            if (string.IsNullOrWhiteSpace(subKeyPath))
            {
                return false;
            }
            try
            {
                // Opened writable; unlike CreateSubKey this returns null for an absent key, which
                // is reported as false.
                using (RegistryKey keyW = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(subKeyPath, true))
                {
                    if (keyW == null)
                    {
                        return false;
                    }
                    keyW.SetValue(valueName ?? string.Empty, value ?? string.Empty,
                        expandable ? RegistryValueKind.ExpandString : RegistryValueKind.String);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // Writes a .reg file as UTF-16 little-endian text with a byte-order mark, the form
        // `reg import` accepts.
        private static bool WriteReg(string path, string text)
        {
            // Creates the whole folder chain if needed and does nothing when it already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Little-endian with a byte-order mark, so GetPreamble returns the mark bytes that are
            // then put in front of the text.
            UnicodeEncoding encoding = new UnicodeEncoding(false, true);
            byte[] bom = encoding.GetPreamble();
            byte[] payload = bom.Length == 0 ? encoding.GetBytes(text) : Combine(bom, encoding.GetBytes(text));
            File.WriteAllBytes(path, payload);
            FileInfo written = new FileInfo(path);
            // Success means the file on disk has exactly as many bytes as were meant to be
            // written, and an empty payload never counts.
            return written.Length == payload.Length && payload.Length != 0;
        }

        private static byte[] Combine(byte[] a, byte[] b)
        {
            byte[] both = new byte[a.Length + b.Length];
            Array.Copy(a, 0, both, 0, a.Length);
            Array.Copy(b, 0, both, a.Length, b.Length);
            return both;
        }

        // A .reg string-value name or value, with backslash and quote escaped.
        private static string Quote(string text)
        {
            // For example C:\a"b becomes "C:\\a\"b"; backslashes are doubled first so the ones
            // added for quotes are not doubled again.
            return "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Lower-case two-digit hex joined by commas with no trailing comma, so { 0x01, 0xAB }
        /// gives 01,ab and an empty array gives an empty string.
        /// </summary>
        private static string Hex(byte[] bytes)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < bytes.Length; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(bytes[i].ToString("x2", CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        // One key and every value and subkey under it, as .reg text, recursively.
        private static void AppendKey(StringBuilder text, RegistryKey key, string relativePath)
        {
            // relativePath lies below HKEY_CURRENT_USER, so the header reads like
            // [HKEY_CURRENT_USER\Software\...].
            text.Append("[" + HiveName + "\\" + relativePath + "]\r\n");
            foreach (string name in key.GetValueNames())
            {
                RegistryValueKind kind = key.GetValueKind(name);
                // The empty name is the key's default value, which .reg files write as @.
                string lhs = name.Length == 0 ? "@" : Quote(name);
                // Reads without expanding %NAME% references, so an expandable string is saved as
                // stored rather than as this machine's expansion.
                object raw = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                string rhs;
                switch (kind)
                {
                    case RegistryValueKind.String:
                        rhs = Quote((string)raw);
                        break;
                    case RegistryValueKind.DWord:
                        // Eight lower-case hex digits of the 32-bit pattern, so 10 gives
                        // dword:0000000a and -1 gives dword:ffffffff.
                        rhs = "dword:" + ((int)raw).ToString("x8", CultureInfo.InvariantCulture);
                        break;
                    case RegistryValueKind.QWord:
                        // The eight bytes come in the machine's byte order, so on little-endian
                        // Windows 1 gives hex(b):01,00,00,00,00,00,00,00.
                        rhs = "hex(b):" + Hex(BitConverter.GetBytes((long)raw));
                        break;
                    case RegistryValueKind.ExpandString:
                        // UTF-16 bytes plus a terminating null character, so "a" gives
                        // hex(2):61,00,00,00.
                        rhs = "hex(2):" + Hex(Encoding.Unicode.GetBytes((string)raw + "\0"));
                        break;
                    case RegistryValueKind.MultiString:
                        // Strings are separated by one null and the list ends with two, so { "a",
                        // "b" } gives hex(7):61,00,00,00,62,00,00,00,00,00.
                        rhs = "hex(7):" + Hex(Encoding.Unicode.GetBytes(string.Join("\0", (string[])raw) + "\0\0"));
                        break;
                    case RegistryValueKind.Binary:
                        rhs = "hex:" + Hex((byte[])raw);
                        break;
                    default:
                        // Any other kind is written as raw bytes when the value is a byte array
                        // and as an empty hex: otherwise.
                        rhs = "hex:" + Hex(raw as byte[] ?? new byte[0]);
                        break;
                }
                text.Append(lhs + "=" + rhs + "\r\n");
            }
            text.Append("\r\n");
            // Each subkey is written after its parent with its name added to the path, so sections
            // always appear parent first.
            foreach (string child in key.GetSubKeyNames())
            {
                using (RegistryKey sub = key.OpenSubKey(child))
                {
                    // A subkey for which OpenSubKey returns null is left out of the export.
                    if (sub != null) AppendKey(text, sub, relativePath + "\\" + child);
                }
            }
        }
    }
}
