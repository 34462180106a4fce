/*
 * Holds stateless checks for the session-lock data folder and enroll setup. They decide whether a
 * folder owner SID counts as trusted, whether an enroll server URL is acceptable, and how an
 * exception becomes a short message for the user. Both flag properties always return false.
 */
using System;
using System.Security.AccessControl;
using System.Security.Principal;

namespace RalleTec.Lock;

/// <summary>Owner checks, enroll server validation and error cleanup for the
/// session-lock data folder.</summary>
public static class Acl
{
    // Owner is validated but never written with SetOwner: NTFS refuses taking
    // ownership without SeRestorePrivilege.
    public static bool SetOwner { get { return false; } }
    public static bool PersistOwnerSection { get { return false; } }

    public const string SystemSid = "S-1-5-18";
    public const string AdministratorsSid = "S-1-5-32-544";
    public static readonly string[] TrustedOwnerSids = new[] { SystemSid, AdministratorsSid };

    /// <summary>
    /// Returns true for the two SIDs above, compared case-insensitively. Any other non-empty SID is
    /// trusted only when the caller passes ownerIsLocalAdmin as true. A null or empty SID is
    /// rejected even when that flag is true.
    /// </summary>
    public static bool OwnerTrusted(string ownerSid, bool ownerIsLocalAdmin = false)
    {
        if (string.IsNullOrEmpty(ownerSid))
        {
            return false;
        }

        if (string.Equals(ownerSid, SystemSid, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (string.Equals(ownerSid, AdministratorsSid, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return ownerIsLocalAdmin;
    }

    /// <summary>
    /// Surrounding whitespace is trimmed before parsing. The method accepts an absolute https URL,
    /// or http only when the host is loopback. It rejects null or blank input, URLs carrying user
    /// info such as a user:password prefix, and URLs whose host is empty.
    /// </summary>
    public static bool ValidEnrollServer(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return false;
        }

        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri))
        {
            return false;
        }

        // Plain http only to this machine, where the key and verifiers never cross the network.
        if (uri.Scheme != Uri.UriSchemeHttps && !(uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback))
        {
            return false;
        }

        if (!string.IsNullOrEmpty(uri.UserInfo))
        {
            return false;
        }

        return !string.IsNullOrEmpty(uri.Host);
    }

    /// <summary>
    /// Keeps only the first line of the message, with carriage returns turned into spaces and the
    /// result trimmed. A known owner-refusal message is swapped for fixed advice. For example, a
    /// 300-character first line comes back as its first 240 characters, and an empty one as
    /// Unexpected error.
    /// </summary>
    public static string CleanError(Exception e)
    {
        var raw = (e.Message ?? "error").Replace('\r', ' ');
        var line = raw.Split('\n')[0].Trim();
        if (line.IndexOf("security identifier is not allowed to be the owner", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return "Could not update the session-lock data folder. This build no longer sets the folder owner; reinstall the latest test installer and try enroll again.";
        }

        if (line.Length > 240)
        {
            line = line.Substring(0, 240);
        }

        return string.IsNullOrEmpty(line) ? "Unexpected error" : line;
    }
}
