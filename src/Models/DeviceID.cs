using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Microsoft.Maui.Devices;

namespace SyvaRo.Models
{
    public static class DeviceID
    {
        /// <summary>
        /// Generates a unique machine identifier that includes:
        /// - Host name (with .local on macOS if missing)
        /// - OS version (truncated on macOS)
        /// - System architecture
        /// - Primary Stream Deck style MAC address
        /// </summary>
        public static async Task<string> GetMachineId()
        {
            try
            {
                // Get the system host name
                string machineName = Dns.GetHostName();

                // Detect macOS
                bool isMac = DeviceInfo.Current.Platform == DevicePlatform.MacCatalyst;

                // Ensure ".local" is appended on macOS if missing
                if (isMac && !machineName.EndsWith(".local", StringComparison.OrdinalIgnoreCase))
                {
                    machineName += ".local";
                }

                // Get the raw OS description
                string osDescription = NormalizeOsVersion(RuntimeInformation.OSDescription, isMac);

                // Get the system architecture (e.g., X64, Arm64)
                string architecture = RuntimeInformation.OSArchitecture.ToString().ToUpper();

                // Get the primary network interface MAC address
                string macAddress = GetPrimaryMacStreamDeckStyle();

                // Construct the final fingerprint name including OS version and architecture
                string osVersionAndArch = (isMac ? "macOS " : "") + osDescription;
                // On macOS, "Darwin 24.2.0" becomes "macOS 24.2.0".
                string fingerprintName = $"{machineName}-{osVersionAndArch}-{architecture}-{macAddress}";

                if(Shared.isDebug) System.Diagnostics.Trace.WriteLine("Machine Fingerprint: " + fingerprintName);
                return fingerprintName;
            }
            catch (Exception ex)
            {
                if(Shared.isDebug) System.Diagnostics.Trace.WriteLine("GetMachineId error: " + ex);
                return string.Empty;
            }
        }

        private static string NormalizeOsVersion(string osDescription, bool isMac)
        {
            osDescription = osDescription.Trim();

            if (isMac)
            {
                var parts = osDescription.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // A description with fewer than two tokens gives an empty version.
                if (parts.Length >= 2)
                {
                    // Return only the version part (e.g., "24.2.0" from "Darwin 24.2.0")
                    return parts[1];
                }
                else
                {
                    return string.Empty;
                }
            }

            // Leave Windows or other platforms unchanged
            return osDescription;
        }

        private static string GetPrimaryMacStreamDeckStyle()
        {
            // Names are matched as lowercase substrings, so "en" also matches "en0" or any name
            // containing "en".
            string[] preferredNames = { "ethernet", "wi-fi", "en", "eth" };

            // PhysicalAddress text is hex digits without separators, so an empty value means the
            // interface has no address.
            var interfaces = NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic =>
                    nic.OperationalStatus == OperationalStatus.Up &&
                    nic.GetPhysicalAddress().ToString() != "" &&
                    !nic.Description.ToLower().Contains("virtual") &&
                    !nic.Description.ToLower().Contains("vmware") &&
                    !nic.Description.ToLower().Contains("hyper-v") &&
                    preferredNames.Any(p =>
                        nic.Name.ToLower().Contains(p) || nic.Description.ToLower().Contains(p))
                )
                .Select(nic => nic.GetPhysicalAddress().ToString().ToUpper())
                .ToList();

            if (interfaces.Count == 0)
            {
                return "";
            }

            // Pick the first MAC in sorted order as "primary"
            interfaces.Sort();
            return interfaces.First();
        }
    }
}
