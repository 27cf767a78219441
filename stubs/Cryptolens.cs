// Stand-in for the SKM.V3 licensing client (Cryptolens), which is not served here: a licence
// service that always refuses. No licence text is ever accepted, so no key is valid on any machine.
using System;
using System.Security.Cryptography;
using System.Text;

namespace SKM.V3
{
    public sealed class LicenseKey
    {
        private LicenseKey()
        {
        }

        // The real client checks the licence's signature against the service; this one has no
        // service behind it and loads no licence.
        public static LicenseKey? LoadFromString(string rsaPublicKey, string licenseString) => null;
    }
}

namespace SKM.V3.Methods
{
    public static class ExtensionMethods
    {
        // The key's activated machines come from the service; without it no machine is activated.
        public static LicenseKey? IsOnRightMachine(this LicenseKey? key, string machineCode, bool isFloatingLicense, bool allowOverdraft) => null;

        public static bool IsValid(this LicenseKey? key) => key != null;
    }

    public static class Helpers
    {
        // Fingerprint of this machine: a SHA-256 of what identifies it, with the version mixed in.
        public static string GetMachineCodePI(int version)
        {
            string identity = string.Join("|", version, Environment.MachineName, Environment.ProcessorCount, Environment.OSVersion, Environment.Is64BitOperatingSystem);
            using var sha = SHA256.Create();
            byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(identity));
            return BitConverter.ToString(hash).Replace("-", "");
        }
    }
}
