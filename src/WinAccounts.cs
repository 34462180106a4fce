/*
 * Turns a local Windows account, given by name or SID, into an Account record: whether it exists,
 * its SID, bare user name, Administrators membership, whether its hive is mounted under
 * HKEY_USERS, and whether its profile holds NTUSER.DAT. LookupByName translates the name and hands
 * off to LookupBySid, which does all the probing. Translation failures give the all-false Missing
 * record instead of an exception.
 */
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace RalleTec.Lock;

internal sealed class WinAccounts : IAccounts
{
    private static readonly SecurityIdentifier Admins = new(WellKnownSidType.BuiltinAdministratorsSid, null);

    public Account LookupByName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return Missing();
        }

        string sid;
        try
        {
            // An unknown name raises IdentityNotMappedException; any other SystemException from
            // the translation is also turned into Missing.
            sid = new NTAccount(name).Translate(typeof(SecurityIdentifier)).Value;
        }
        catch (IdentityNotMappedException)
        {
            return Missing();
        }
        catch (SystemException)
        {
            return Missing();
        }

        return LookupBySid(sid);
    }

    public Account LookupBySid(string sid)
    {
        if (string.IsNullOrWhiteSpace(sid))
        {
            return Missing();
        }

        string? name;
        try
        {
            name = new SecurityIdentifier(sid).Translate(typeof(NTAccount)).Value;
        }
        catch (IdentityNotMappedException)
        {
            return Missing();
        }
        catch (SystemException)
        {
            return Missing();
        }

        // "DOMAIN\User" becomes "User"; everything after the first backslash is kept.
        var bare = name is not null && name.Contains('\\') ? name[(name.IndexOf('\\') + 1)..] : name;

        // Starts true, so when NetUserGetLocalGroups does not return NO_ERROR the account is
        // reported as an administrator.
        var admin = true;
        // Level 0 yields an array of pointers to group-name strings, LG_INCLUDE_INDIRECT adds
        // groups reached through nested membership, and -1 as preferred length asks for every
        // entry in one buffer.
        if (Native.NetUserGetLocalGroups(null, bare!, 0,
                Native.LG_INCLUDE_INDIRECT, out nint buf, -1, out int read, out int total) == Native.NO_ERROR)
        {
            try
            {
                // Groups are compared by SID, not by name; a group that cannot be
                // resolved counts as Administrators.
                admin = false;
                for (int i = 0; i < read; i++)
                {
                    // Each level-0 entry holds one string pointer, so entry i sits at i times the
                    // pointer size.
                    var groupName = Marshal.PtrToStringUni(Marshal.ReadIntPtr(buf, i * nint.Size));
                    try
                    {
                        if (groupName != null && ((SecurityIdentifier)new NTAccount(groupName).Translate(typeof(SecurityIdentifier))).Equals(Admins))
                        {
                            admin = true;
                        }
                    }
                    catch { admin = true; }
                }
            }
            finally
            {
                Native.NetApiBufferFree(buf);
            }
        }

        // A successful open means the SID's hive is mounted under HKEY_USERS; the handle is only a
        // probe and is closed at once.
        bool loaded = Native.RegOpenKeyExW(Native.HKEY_USERS, sid, WinRegistry.OpenLink, WinRegistry.KeyQueryValue, out nuint hive) == Native.NO_ERROR;
        if (loaded)
        {
            Native.RegCloseKey(hive);
        }

        var profile = ProfilePath(sid);
        var created = profile is not null && System.IO.File.Exists(System.IO.Path.Combine(profile, "NTUSER.DAT"));

        return new Account(true, sid, bare, admin, loaded, created, profile);
    }

    private static Account Missing() => new(false, null, null, false, false, false, null);

    /// <summary>
    /// Reads ProfileImagePath under ProfileList\&lt;sid&gt; and expands variables such as
    /// %SystemDrive%; a missing key, a non-string or blank value, or any exception gives null.
    /// </summary>
    public static string? ProfilePath(string sid)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\" + sid);
            return key?.GetValue("ProfileImagePath") is string path && !string.IsNullOrWhiteSpace(path)
                ? Environment.ExpandEnvironmentVariables(path)
                : null;
        }
        catch
        {
            return null;
        }
    }
}
