/*
 * Checks that IsLicensed refuses both when licencia.skm is missing next to the test binaries and
 * when it holds placeholder text.
 */
using System;
using System.IO;
using DryFireApp;
using Xunit;

namespace DryFire.Tests;

public class LicenseTests
{
    [Fact]
    public void RefusesWithoutLicenceFileAndWithOne()
    {
        string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "licencia.skm");
        File.Delete(path);
        Assert.False(LicenseValidator.IsLicensed());

        File.WriteAllText(path, "<licencia de prueba/>");
        try
        {
            Assert.False(LicenseValidator.IsLicensed());
        }
        finally
        {
            File.Delete(path);
        }
    }
}
