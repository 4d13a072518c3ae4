using System;
using System.Text;
using Dpapi;
using Localization;
using Microsoft.Win32;

namespace Zennevio.License
{
    public static class MachineId
    {
        private static string? _id;

        public static string Get()
        {
            // Cached for the process lifetime, so later calls return the first result even if the
            // hostname changes meanwhile.
            if (_id != null) return _id;

            // Fallback when the registry key or value is missing or unreadable.
            var rawId = StringTable.GetText4();

            try
            {
                using var rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                                          .OpenSubKey(StringTable.GetText166());
                rawId = rk?.GetValue(StringTable.GetText167()) as string
                        ?? StringTable.GetText4();
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException)
            {
                // Registry not readable in restricted environments: keep the default value.
            }

            // Include hostname to avoid exact ID collisions between customers
            // who share the same MachineGuid (e.g. golden images / VMs cloned from one base).
            var combined = StringTable.GetText168() + rawId.Trim().ToLowerInvariant()
                           + StringTable.GetText169() + Environment.MachineName.ToUpperInvariant();
            // SHA-256 gives 32 bytes, so the hex id always has 64 characters whatever the input
            // length.
            _id = GeneralHelpers.ToHexString(GeneralHelpers.ComputeSha256(Encoding.UTF8.GetBytes(combined))); // full 64-char id
            return _id;
        }
    }
}
