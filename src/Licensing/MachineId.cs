/*
 * Builds a machine id from the firmware system UUID and the baseboard serial, both read through
 * WMI. Blank and placeholder values are dropped. When neither value survives, it falls back to the
 * Windows MachineGuid, and then to the computer name. The result is prefixed, upper-cased, hashed
 * with SHA-256, and the first 16 bytes become 32 lowercase hex characters. LicenseClient binds
 * tokens to this value, so any change to the inputs, prefixes or hashing changes the id.
 */
using System;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace ColorTuner.Licensing
{
    /// <summary>
    /// A stable, non-reversible ID for this PC. Prefers the firmware's own
    /// serial numbers; some OEM boards ship blank or filler ones, so those are
    /// rejected and a Windows install GUID is used instead.
    /// </summary>
    public static class MachineId
    {
        public static string Compute()
        {
            var uuid = Wmi("SELECT UUID FROM Win32_ComputerSystemProduct", "UUID");
            var board = Wmi("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber");

            string raw = "";
            if (!IsJunk(uuid)) raw += "u:" + uuid.Trim();
            // When the UUID is rejected but the serial is kept, the raw string starts with "|b:",
            // and it is hashed in that form.
            if (!IsJunk(board)) raw += "|b:" + board.Trim();
            if (raw.Length == 0) raw = "g:" + WindowsGuid();

            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes("colortuner-v1|" + raw.ToUpperInvariant()))
                                        .Take(16).Select(b => b.ToString("x2")));
        }

        static bool IsJunk(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return true;
            var u = s.Trim().ToUpperInvariant();
            // Strings made only of 0, F, dashes and spaces count as blank, such as an all-zero
            // UUID or "FFFFFFFF".
            if (u.Trim('0', 'F', '-', ' ').Length == 0) return true;
            string[] bad = { "O.E.M", "DEFAULT STRING", "NONE", "NOT APPLICABLE", "SYSTEM SERIAL", "TO BE FILLED", "BASE BOARD SERIAL", "123456789" };
            return bad.Any(x => u.Contains(x));
        }

        static string Wmi(string query, string field)
        {
            try
            {
                using (var s = new ManagementObjectSearcher(query))
                    foreach (ManagementObject o in s.Get())
                        using (o)
                        {
                            var v = o[field]?.ToString();
                            // The first non-blank value wins; any WMI error gives null, which
                            // IsJunk rejects.
                            if (!string.IsNullOrWhiteSpace(v)) return v;
                        }
            }
            catch { }
            return null;
        }

        static string WindowsGuid()
        {
            try
            {
                // Reads the 64-bit registry view, so a 32-bit process gets the same value.
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var k = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    return k?.GetValue("MachineGuid")?.ToString() ?? Environment.MachineName;
            }
            catch { return Environment.MachineName; }
        }
    }
}
