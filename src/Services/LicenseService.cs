using PridaNix.Models;
namespace PridaNix.Services;
// SKELETON — to be replaced
public static class LicenseService
{
    public static LicenseInfo? Current { get; private set; }
    public static bool IsLicensed => Current != null && !Current.IsExpired;
    public static bool IsTrial => Current?.Edition == LicenseEdition.Trial;
    public static bool LoadSavedLicense() => throw new NotImplementedException();
    public static void StartTrial() => throw new NotImplementedException();
    public static void Deactivate() => throw new NotImplementedException();
}
