/*
 * Reports whether the license file next to the executable contains a key, verified against the
 * embedded public key, that is activated for this machine's code. A missing file means unlicensed.
 */
using System;
using System.IO;
using System.Runtime.Versioning;
using SKM.V3;
using SKM.V3.Methods;

namespace DryFireApp;

[SupportedOSPlatform("windows")]
internal static class LicenseValidator
{
    private const string RsaPublicKey = "<RSAKeyValue><Modulus>PUBLIC_KEY_MODULUS_PLACEHOLDER</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    private const int MachineCodeVersion = 2;
    private const string LicenseFileName = "licencia.skm";

    internal static bool IsLicensed()
    {
        string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, LicenseFileName);
        if (!File.Exists(path)) return false;
        var checker = new LicenseChecker { Key = LicenseKey.LoadFromString(RsaPublicKey, File.ReadAllText(path)) };
        // Falls back to the library's machine code only when no source was assigned earlier, so a
        // source set before this call is used instead.
        MachineCodeProvider.MachineCodeSource ??= MachineCodeProvider.Instance.GetMachineCode;
        return checker.IsLicensed(MachineCodeProvider.MachineCodeSource());
    }

    private sealed class MachineCodeProvider
    {
        public static Func<string>? MachineCodeSource;
        public static readonly MachineCodeProvider Instance = new();

        internal string GetMachineCode() => Helpers.GetMachineCodePI(2);
    }

    private sealed class LicenseChecker
    {
        public LicenseKey? Key;

        /// <summary>
        /// Asks the loaded key whether this machine code is among its activated machines.
        /// </summary>
        internal bool IsLicensed(string machineCode) =>
            Key.IsOnRightMachine(machineCode, false, false).IsValid();
    }
}
