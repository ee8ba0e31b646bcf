using System;
using HarmonyLib;
using RoR2;
using UnityEngine.Networking;

namespace VoidCoinFlip;

/// <summary>
/// Using the wager shrine runs the coin call instead of the chance shrine's purchase: no cost is
/// taken and nothing is rolled. Every other interactable goes on as usual.
/// </summary>
[HarmonyPatch(typeof(PurchaseInteraction), nameof(PurchaseInteraction.OnInteractionBegin))]
internal static class ShrineActivatePatch
{
    private static bool Prefix(PurchaseInteraction __instance, Interactor activator)
    {
        VoidCoinFlipPlugin plugin = VoidCoinFlipPlugin.Instance;
        if (!plugin || !plugin.IsWagerShrine(__instance))
        {
            return true;
        }

        plugin.OnShrineActivated(activator);
        return false;
    }
}

/// <summary>
/// On the server, each player's chat message is handed to the plug-in so a remote caller can call
/// the coin; the message still shows in chat.
/// </summary>
[HarmonyPatch(typeof(Chat), nameof(Chat.SendBroadcastChat))]
internal static class ChatCallPatch
{
    private static void Postfix(ChatMessageBase message)
    {
        VoidCoinFlipPlugin plugin = VoidCoinFlipPlugin.Instance;
        if (!plugin || !NetworkServer.active || message is not Chat.UserChatMessage chat || !chat.sender)
        {
            return;
        }

        plugin.OnChatMessage(chat.sender.GetComponent<NetworkUser>(), chat.text);
    }
}

/// <summary>
/// While a won wager stands, the arena's cell vents offer no interaction prompt at all.
/// </summary>
[HarmonyPatch(typeof(PurchaseInteraction), nameof(PurchaseInteraction.GetInteractability))]
internal static class HideVentPromptPatch
{
    private static void Postfix(PurchaseInteraction __instance, ref Interactability __result)
    {
        ArenaMissionController mission = ArenaMissionController.instance;
        if (!VoidCoinFlipPlugin.Instance || !MusicSilencer.WagerWon || !mission || mission.nullWards == null)
        {
            return;
        }

        if (Array.IndexOf(mission.nullWards, __instance.gameObject) >= 0)
        {
            __result = Interactability.Disabled;
        }
    }
}

/// <summary>
/// Escape while the coin popup is open walks away from the wager instead of opening the pause menu.
/// </summary>
[HarmonyPatch(typeof(PauseManager), nameof(PauseManager.OpenPauseMenu))]
internal static class EscapeClosesCoinPopupPatch
{
    private static bool Prefix()
    {
        VoidCoinFlipPlugin plugin = VoidCoinFlipPlugin.Instance;
        if (!plugin || !plugin.IsDialogOpen)
        {
            return true;
        }

        plugin.WalkAwayFromDialog();
        return false;
    }
}
