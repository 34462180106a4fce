using Microsoft.Win32;

namespace RalleTec.Lock;

// Machine browser policy bookkeeping: the marker records that this program wrote a
// DownloadRestrictions value, so a later start may remove what an earlier run left behind.
internal static class BrowserPolicies
{
    public static string[] Keys => Policy.DownloadKeys;

    // The marker key is outside the allowlist, so it is written through Microsoft.Win32.Registry.
    public static void SetMarker()
    {
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = hklm.CreateSubKey(Policy.DownloadMarkerKey, writable: true);
        key.SetValue(Policy.DownloadMarkerName, 1, RegistryValueKind.DWord);
    }

    public static void ClearMarker()
    {
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = hklm.OpenSubKey(Policy.DownloadMarkerKey, writable: true);
        key?.DeleteValue(Policy.DownloadMarkerName, throwOnMissingValue: false);
    }

    private static bool MarkerSet()
    {
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = hklm.OpenSubKey(Policy.DownloadMarkerKey);
        return key?.GetValue(Policy.DownloadMarkerName) is int v && v != 0;
    }

    // Without the marker, a DownloadRestrictions value of 3 may belong to an administrator and is
    // left alone.
    public static int ClearLeftoverRestrictions()
    {
        if (!MarkerSet())
        {
            return 0;
        }

        var cleared = Policy.ClearMachineDownloadRestrictions(new MachineOnlyRegistry());
        ClearMarker();
        return cleared;
    }
}
