/*
 * Decides whether the account hive may be loaded, unloaded or waited for, based on whether it is
 * already mounted and whether the user has a session. It also builds the default lock item map.
 */
namespace RalleTec.Lock;

/// <summary>When the account hive may be loaded, unloaded or waited for, and the default lock items.</summary>
public static class Hive
{
    public const int LiveHiveRetries = 20;
    public const int LiveHiveRetryMs = 250;

    public static bool CanLoad(bool alreadyMounted, bool userHasSession) => !alreadyMounted && !userHasSession;

    public static bool CanUnload(bool weLoaded, bool userHasSession) => weLoaded && !userHasSession;

    /// <summary>
    /// Ready depends only on the mount state, whatever the session state.
    /// </summary>
    public static bool LiveHiveReady(bool alreadyMounted, bool userHasSession) => alreadyMounted;

    public static bool ShouldWaitForLiveHive(bool alreadyMounted, bool userHasSession) => userHasSession && !alreadyMounted;

    public static bool ShouldGiveUpLiveHive(bool alreadyMounted, bool userHasSession) => userHasSession && !alreadyMounted;

    public static Dictionary<string, bool> DefaultItems()
    {
        var items = Policy.AllOn();
        // Downloads is set to true on top of Policy.AllOn.
        items["downloads"] = true;
        return items;
    }
}
