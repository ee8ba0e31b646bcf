using System.Collections.Generic;
using RoR2;
using UnityEngine.Networking;

namespace VoidCoinFlip;

/// <summary>
/// The Void Fields cell-complete sound for a won flip. The server plays it from CoinFlipFlow;
/// clients, which don't run the flip, play it when the win line arrives in chat.
/// </summary>
internal static class WinChime
{
    private const string CellCompleteSound = "Play_env_arena_cell_complete";
    private const string WinLineStart = "It lands";
    private const string WinLineEnd = "The void trials are passed";

    /// <summary>The chat line the chime last played for, so it plays once for each win line.</summary>
    private static string chimedFor;

    public static void Play()
    {
        // Played on the plug-in's own object, which is there from the main menu on.
        if (!VoidCoinFlipPlugin.Instance)
        {
            return;
        }

        Util.PlaySound(CellCompleteSound, VoidCoinFlipPlugin.Instance.gameObject);
    }

    public static void OnChatChanged()
    {
        // The server has already played it in CoinFlipFlow.
        if (NetworkServer.active)
        {
            return;
        }

        IReadOnlyList<string> log = Chat.readOnlyLog;
        string newest = log.Count > 0 ? log[log.Count - 1] : null;

        // Compared by reference: a later win with the same wording is a new line and chimes again.
        if (newest == null || ReferenceEquals(newest, chimedFor) || !newest.Contains(WinLineStart) || !newest.Contains(WinLineEnd))
        {
            return;
        }

        chimedFor = newest;
        Play();
    }
}
