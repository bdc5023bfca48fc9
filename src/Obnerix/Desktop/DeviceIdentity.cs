using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Obnerix.Desktop
{
    /// <summary>
    /// Stable ids for devices that report no hardware UUID: a name-based (version 5) UUID of the
    /// device's own id within a namespace drawn from this host, so the same card keeps its id on
    /// this machine and gets a different one on another.
    /// </summary>
    internal static class DeviceIdentity
    {
        /// <summary>
        /// The namespace is the version 5 UUID of the machine's install id (the Windows machine
        /// GUID, the machine-id file elsewhere, the host name as a last resort) in the nil
        /// namespace, so the raw machine id itself never appears in a device id.
        /// </summary>
        public static Guid GetHostNamespace()
        {
            string machine = null;
            try
            {
                using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    machine = key == null ? null : key.GetValue("MachineGuid") as string;
                }
            }
            catch { }
            if (string.IsNullOrWhiteSpace(machine) && File.Exists("/etc/machine-id"))
            {
                try { machine = File.ReadAllText("/etc/machine-id"); } catch { }
            }
            if (string.IsNullOrWhiteSpace(machine)) machine = Environment.MachineName;
            return SoftwareGuid(Guid.Empty, machine.Trim().ToLowerInvariant());
        }

        public static string SoftwareId(Guid hostNamespace, string deviceId)
        {
            return SoftwareGuid(hostNamespace, deviceId ?? string.Empty).ToString();
        }

        /// <summary>
        /// RFC 4122 section 4.3: SHA-1 over the namespace in network byte order and the UTF-8
        /// name, then the version and variant bits; Guid keeps its first three fields
        /// little-endian, so those bytes are swapped on the way in and out.
        /// </summary>
        private static Guid SoftwareGuid(Guid space, string name)
        {
            byte[] prefix = SwapFields(space.ToByteArray());
            byte[] text = Encoding.UTF8.GetBytes(name);
            byte[] input = new byte[prefix.Length + text.Length];
            Buffer.BlockCopy(prefix, 0, input, 0, prefix.Length);
            Buffer.BlockCopy(text, 0, input, prefix.Length, text.Length);
            byte[] hash;
            using (SHA1 sha = SHA1.Create()) hash = sha.ComputeHash(input);
            byte[] bytes = new byte[16];
            Array.Copy(hash, bytes, 16);
            bytes[6] = (byte)((bytes[6] & 0x0F) | 0x50);
            bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80);
            return new Guid(SwapFields(bytes));
        }

        private static byte[] SwapFields(byte[] bytes)
        {
            Array.Reverse(bytes, 0, 4);
            Array.Reverse(bytes, 4, 2);
            Array.Reverse(bytes, 6, 2);
            return bytes;
        }
    }
}
