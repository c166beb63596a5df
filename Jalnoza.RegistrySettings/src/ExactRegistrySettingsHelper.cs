/*
 * Reads, writes, lists and deletes values under the vendor's software key in the local machine
 * hive, and also reads from the current user's toolbox key and the service configuration key.
 * Every read and write method takes a params path: the last element is the value name and the
 * earlier elements are subkeys below the base key. The server and workstation wrappers only prefix
 * their subkey name and then delegate. Each call opens and disposes its own registry handle, so
 * calls share nothing beyond the constant base paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.IO;
using Microsoft.Win32;
using Jalnoza.ExactVersioning;
using Jalnoza.GlobalMutex;

namespace Jalnoza.RegistrySettings
{
    public static class ExactRegistrySettingsHelper
    {
        private const string ExactServerKeyName = "EXACT Server";
        private const string ExactWorkstationKeyName = "EXACT Workstation";
        private const string Databases = "Databases";
        private const string Workstations = "Workstations";

        public const string BaseMagicToolboxRegistryKey = "SOFTWARE\\TheMagicToolbox";
        public const string ServicesBaseKey = "SYSTEM\\CurrentControlSet\\Services\\";

        /// <summary>
        /// A 64-bit process names the WOW6432Node branch directly. That is the same 32-bit registry
        /// view a 32-bit process is redirected to automatically, so both builds share one set of
        /// settings.
        /// </summary>
        private static readonly string BaseQuamevikRegistryKey = Environment.Is64BitProcess
                ? "SOFTWARE\\WOW6432Node\\Example Vendor"
                : "SOFTWARE\\Example Vendor";

        /// <summary>
        /// Matches any character that is not a digit, a word character (letters, digits,
        /// underscore), a space or a hyphen.
        /// </summary>
        private static readonly Regex InvalidDatabaseNameCharacterRegex =
            new Regex(@"[^\d\w -]", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        public static object ReadQuamevikRegistryKey(params string[] path)
        {
            if (path.Length == 0)
            {
                throw new ArgumentException("path cannot be empty");
            }

            // All elements but the last form the subkey path, and with one element the value is
            // read from the base key itself. For example, ("EXACT Server", "InstallRoot") opens
            // base\EXACT Server and reads InstallRoot. A missing key gives null rather than an
            // exception.
            using (var k = Registry.LocalMachine.OpenSubKey(
                path.Length == 1
                    ? BaseQuamevikRegistryKey
                    : BaseQuamevikRegistryKey + "\\" + string.Join("\\", path.Take(path.Length - 1))))
            {
                return k?.GetValue(path.LastOrDefault());
            }
        }

        public static bool ExactServerRegistryKeyExists(params string[] path)
        {
            if (path.Length == 0)
            {
                throw new ArgumentException("path cannot be empty");
            }

            // Unlike the readers, the whole path names a subkey and no value is read. Path.Combine
            // joins the parts with backslashes, so only the key's presence is tested.
            using (var k = Registry.LocalMachine.OpenSubKey(Path.Combine(BaseQuamevikRegistryKey, ExactServerKeyName, Path.Combine(path))))
            {
                return k != null;
            }
        }

        public static void WriteQuamevikRegistryKey(object value, params string[] path)
        {
            var keyPath = path.Length == 1
                    ? BaseQuamevikRegistryKey
                    : BaseQuamevikRegistryKey + "\\" + string.Join("\\", path.Take(path.Length - 1));
            var valueName = path.LastOrDefault();
            // CreateSubKey creates any missing intermediate keys and opens the key writable. A
            // null value is stored as an empty string instead of being rejected.
            using (var key = Registry.LocalMachine.CreateSubKey(keyPath, true))
            {
                key?.SetValue(valueName, value ?? string.Empty);
            }
        }

        public static object ReadMagicToolboxRegistryKey(params string[] path)
        {
            if (path.Length == 0)
            {
                throw new ArgumentException("path cannot be empty");
            }

            // Reads from the current user's hive rather than the local machine, so the result
            // depends on which account runs the process.
            using (var k = Registry.CurrentUser.OpenSubKey(
                path.Length == 1
                    ? BaseMagicToolboxRegistryKey
                    : BaseMagicToolboxRegistryKey + "\\" + string.Join("\\", path.Take(path.Length - 1))))
            {
                return k?.GetValue(path.LastOrDefault());
            }
        }

        public static object ReadServiceRegistryKey(params string[] path)
        {
            if (path.Length == 0)
            {
                throw new ArgumentException("path cannot be empty");
            }

            // Uses the same rule that the last element is the value name, rooted at the service
            // configuration key.
            using (var k = Registry.LocalMachine.OpenSubKey(
                path.Length == 1
                    ? ServicesBaseKey
                    : ServicesBaseKey + @"\" + string.Join("\\", path.Take(path.Length - 1))))
            {
                return k?.GetValue(path.LastOrDefault());
            }
        }

        public static object ReadExactServerRegistryKey(params string[] path)
        {
            // Prefixes the server subkey, so ("Databases", "X", "Path") reads the value Path from
            // base\EXACT Server\Databases\X.
            return ReadQuamevikRegistryKey((new[] { ExactServerKeyName }).Concat(path).ToArray());
        }

        public static void WriteExactServerRegistryKey(object value, params string[] path)
        {
            WriteQuamevikRegistryKey(value, (new[] { ExactServerKeyName }).Concat(path).ToArray());
        }

        public static object ReadExactWorkstationRegistryKey(params string[] path)
        {
            return ReadQuamevikRegistryKey((new[] { ExactWorkstationKeyName }).Concat(path).ToArray());
        }

        public static void WriteExactWorkstationRegistryKey(object value, params string[] path)
        {
            WriteQuamevikRegistryKey(value, (new[] { ExactWorkstationKeyName }).Concat(path).ToArray());
        }

        public static IEnumerable<string> GetAllDatabaseKeys()
        {
            // Opens read-only. The name array is built before the handle is disposed, and a
            // missing Databases key gives an empty sequence instead of null.
            using (var k = Registry.LocalMachine.OpenSubKey(
                Path.Combine(BaseQuamevikRegistryKey, ExactServerKeyName, Databases),
                false))
            {
                return k?.GetSubKeyNames() ?? Enumerable.Empty<string>();
            }
        }

        public static IEnumerable<string> GetAllWorkstationKeys()
        {
            using (var k = Registry.LocalMachine.OpenSubKey(
                Path.Combine(BaseQuamevikRegistryKey, ExactServerKeyName, Workstations),
                false))
            {
                return k?.GetSubKeyNames() ?? Enumerable.Empty<string>();
            }
        }

        public static void DeleteQuamevikRegistryKey(params string[] path)
        {
            // Here every element is a subkey and none is a value name.
            var keyPath = BaseQuamevikRegistryKey + "\\" + string.Join("\\", path);
            // Removes the key with its whole subtree. Passing false means a key that does not
            // exist is ignored instead of throwing.
            Registry.LocalMachine.DeleteSubKeyTree(keyPath, false);
        }

        public static void DeleteQuamevikExactServerRegistryKey(params string[] path)
        {
            DeleteQuamevikRegistryKey((new[] { ExactServerKeyName }).Concat(path).ToArray());
        }

        #region Helpers
        public static string StandardizeDatabaseNameForRegistry(string name)
        {
            // Null, empty and whitespace-only names come back unchanged.
            if (string.IsNullOrWhiteSpace(name))
            {
                return name;
            }

            // Each disallowed character becomes a space, then the ends are trimmed and the result
            // is uppercased. "Smith's Dental." becomes "Smith s Dental " and then "SMITH S
            // DENTAL". Runs of spaces inside the name are kept.
            var standardName = InvalidDatabaseNameCharacterRegex.Replace(name, " ");
            return standardName.Trim().ToUpperInvariant();
        }

        #endregion


    }
}
