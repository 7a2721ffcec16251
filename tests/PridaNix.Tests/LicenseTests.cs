/*
 * Checks LicenseService's trial and activation rules against files in the per-user application
 * data folder. The LicenseDataHome fixture is shared by the "License" collection; it creates a
 * temporary folder and sets XDG_DATA_HOME to it, so LocalApplicationData resolves inside that
 * folder. xUnit runs tests in one collection one after another, and each test's constructor
 * removes the PridaNix folder and calls Deactivate, so no files or static state pass from one test
 * to the next. ActivateAt sends activation to a chosen URL through an environment variable and
 * clears it afterwards.
 */
using System.Net;
using System.Net.Sockets;
using PridaNix.Services;
using WebStandIn;
using Xunit;

namespace PridaNix.Tests;

// LocalApplicationData comes from XDG_DATA_HOME on Linux: point it at a temp folder for the whole collection.
public sealed class LicenseDataHome : IDisposable
{
    /// <summary>
    /// Adding the process id keeps test runs that happen at the same time from sharing one folder.
    /// </summary>
    public static readonly string Dir = Path.Combine(Path.GetTempPath(), "pridanix-license-tests-" + Environment.ProcessId);

    public LicenseDataHome()
    {
        Directory.CreateDirectory(Dir); // GetFolderPath returns "" for a folder that does not exist
        // This is set once, before any test reads LocalApplicationData.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Dir);
    }

    public void Dispose() => Directory.Delete(Dir, true);
}

[CollectionDefinition("License")]
public class LicenseCollection : ICollectionFixture<LicenseDataHome> { }

[Collection("License")]
public class LicenseTests
{
    private static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PridaNix");

    public LicenseTests()
    {
        // If the folder does not resolve inside the temporary folder, the test fails here, before
        // the delete below can remove any other folder.
        Assert.StartsWith(LicenseDataHome.Dir, Folder);
        if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
        // LicenseService keeps its state in static members, so it is reset here as well as on
        // disk.
        LicenseService.Deactivate();
    }

    [Fact]
    public void FirstStart_BeginsLicensedTrial()
    {
        // With no files present there is no saved license; StartTrial then writes trial.json and
        // counts as licensed.
        Assert.False(LicenseService.LoadSavedLicense());
        LicenseService.StartTrial();
        Assert.True(LicenseService.IsTrial);
        Assert.True(LicenseService.IsLicensed);
        Assert.True(File.Exists(Path.Combine(Folder, "trial.json")));
    }

    [Fact]
    public void ExpiredTrial_IsNotLicensed_AndNotRenewedAfterDeactivate()
    {
        Directory.CreateDirectory(Folder);
        // A first-start time far in the past gives a trial that loads as a trial but has expired.
        File.WriteAllText(Path.Combine(Folder, "trial.json"), "{\"FirstStartUtc\":\"2020-01-01T00:00:00Z\"}");
        LicenseService.StartTrial();
        Assert.True(LicenseService.IsTrial);
        Assert.False(LicenseService.IsLicensed);

        // StartTrial reads the same trial.json again after Deactivate, so the first-start time on
        // disk is kept and the trial is not renewed.
        LicenseService.Deactivate();
        Assert.Null(LicenseService.Current);
        LicenseService.StartTrial();
        Assert.False(LicenseService.IsLicensed);
    }

    [Fact]
    public void LicenseOfAnotherMachine_DoesNotLoad()
    {
        Directory.CreateDirectory(Folder);
        // The fingerprint does not match this machine, so the file is rejected even though it is
        // server-validated and far from expiry.
        File.WriteAllText(Path.Combine(Folder, "license.json"),
            "{\"Key\":\"K\",\"MachineFingerprint\":\"0000\",\"Edition\":\"Standard\",\"ExpirationDate\":\"2999-01-01T00:00:00Z\",\"ServerValidated\":true}");
        Assert.False(LicenseService.LoadSavedLicense());
        Assert.Null(LicenseService.Current);
    }

    [Fact]
    public async Task Activate_RefusedByServer_LeavesTrial()
    {
        using var server = new WebStandInServer();
        server.Start();
        LicenseService.StartTrial();
        var trial = LicenseService.Current;

        var (ok, message) = await ActivateAt($"http://127.0.0.1:{server.Port}/api/licenses/activate");

        Assert.False(ok);
        Assert.Contains("accepts no key", message);
        // On refusal the existing trial object stays in place and no license.json is written.
        Assert.Same(trial, LicenseService.Current);
        Assert.False(File.Exists(Path.Combine(Folder, "license.json")));
    }

    [Fact]
    public async Task Activate_UnreachableServer_IsRefused()
    {
        // Binding port 0 gets a free port from the OS; stopping the listener leaves nothing
        // listening there, so the connection fails.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        LicenseService.StartTrial();

        var (ok, message) = await ActivateAt($"http://127.0.0.1:{port}/api/licenses/activate");

        Assert.False(ok);
        Assert.Contains("could not be reached", message);
        Assert.True(LicenseService.IsTrial);
        Assert.False(File.Exists(Path.Combine(Folder, "license.json")));
    }

    private static async Task<(bool ok, string message)> ActivateAt(string url)
    {
        // The variable is cleared in finally, so a failed activation does not leave other tests
        // pointed at this URL.
        Environment.SetEnvironmentVariable("PRIDANIX_LICENSE_URL", url);
        try { return await LicenseService.ActivateAsync("TEST-KEY"); }
        finally { Environment.SetEnvironmentVariable("PRIDANIX_LICENSE_URL", null); }
    }
}
