using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace VoidCoinFlip;

/// <summary>
/// Kills the losers by way of the Fuel Array's own countdown.
/// </summary>
internal static class FuelArrayDeath
{
    private const string FuelArrayName = "QuestVolatileBattery";
    private const string MonitorStateName = "EntityStates.QuestVolatileBattery.Monitor";
    private const string CountDownStateName = "EntityStates.QuestVolatileBattery.CountDown";

    /// <summary>
    /// Coroutine: swaps each player's equipment for the Fuel Array, sets off its countdown, kills
    /// whoever is still alive once it should have fired, then restores the old equipment.
    /// </summary>
    public static IEnumerator Run(IEnumerable<CharacterBody> playerBodies)
    {
        // Only the server changes equipment, health and state machines; on clients the coroutine
        // ends at once.
        if (!NetworkServer.active)
        {
            yield break;
        }

        // Bodies that are already destroyed or have no inventory are dropped up front, so the
        // later loops never touch them.
        List<CharacterBody> bodies = playerBodies.Where(b => b && b.inventory).ToList();

        EquipmentIndex equipment = EquipmentCatalog.FindEquipmentIndex(FuelArrayName);
        Type countDownType = AccessTools.TypeByName(CountDownStateName);

        if (equipment == EquipmentIndex.None || countDownType == null)
        {
            // Without the equipment we can't run its countdown, so fall back to a plain death rather than hang.
            VoidCoinFlipPlugin.Log.LogWarning("Couldn't find the Fuel Array; falling back to a plain death.");
            KillAll(bodies);
            yield break;
        }

        // Keyed by inventory, so a body listed twice restores only the first equipment it had.
        Dictionary<Inventory, EquipmentIndex> previous = new();

        foreach (CharacterBody body in bodies)
        {
            previous[body.inventory] = body.inventory.currentEquipmentIndex;
            body.inventory.SetEquipmentIndex(equipment);
        }

        // Gives the equipment change time to spawn the Fuel Array's body attachment before
        // StartCountdown searches for it.
        yield return new WaitForSeconds(0.5f);

        int launched = 0;

        foreach (CharacterBody body in bodies)
        {
            if (!body)
            {
                continue;
            }

            if (StartCountdown(body, countDownType))
            {
                launched++;
                continue;
            }

            // If we can't start its countdown, just take the health down far enough that the Fuel Array goes off.
            ForceBelowThreshold(body);
        }

        VoidCoinFlipPlugin.Log.LogInfo($"Fuel Array countdown started on {launched}/{bodies.Count} player(s).");

        // Reads a static duration from the countdown state if there is one; anything that isn't a
        // positive float falls back to 3 seconds.
        float countDown = AccessTools.Field(countDownType, "duration")
            ?.GetValue(null) is float d && d > 0f ? d : 3f;

        // One extra second of slack, so with a 3 second countdown the fallback kill comes 4
        // seconds after launch.
        yield return new WaitForSeconds(countDown + 1f);

        // Catches anyone the Fuel Array didn't kill, including players whose countdown never
        // started.
        KillAll(bodies);

        // Hand their gear back after they're dead.
        foreach (KeyValuePair<Inventory, EquipmentIndex> pair in previous)
        {
            // Inventories destroyed in the meantime are skipped.
            if (pair.Key)
            {
                pair.Key.SetEquipmentIndex(pair.Value);
            }
        }
    }

    /// <summary>
    /// Finds the Fuel Array attached to the body and moves its state machine into the countdown.
    /// Returns true when the countdown was started or is already running.
    /// </summary>
    private static bool StartCountdown(CharacterBody body, Type countDownType)
    {
        try
        {
            // Searches every body attachment in the scene, so the cost grows with the number of
            // attachments and not just players.
            foreach (NetworkedBodyAttachment attachment in UnityEngine.Object.FindObjectsOfType<NetworkedBodyAttachment>())
            {
                if (!attachment || attachment.attachedBody != body)
                {
                    continue;
                }

                foreach (EntityStateMachine machine in attachment.GetComponents<EntityStateMachine>())
                {
                    // Matched by full type name so the states need no compile-time reference.
                    string name = machine.state?.GetType().FullName;

                    if (name != MonitorStateName && name != CountDownStateName)
                    {
                        continue;
                    }

                    // A Fuel Array that is still monitoring is sent into its countdown; one already counting down is left alone.
                    if (name == MonitorStateName)
                    {
                        machine.SetNextState((EntityStates.EntityState)Activator.CreateInstance(countDownType));
                    }

                    // Stops at the first matching machine on the first matching attachment.
                    return true;
                }
            }
        }
        catch (Exception ex)
        {
            VoidCoinFlipPlugin.Log.LogWarning($"Couldn't start the Fuel Array countdown directly. {ex.Message}");
        }

        return false;
    }

    /// <summary>
    /// Brings the body to 30% of full health, and at least 1, with no shield or barrier, so the
    /// Fuel Array's low-health trigger can fire without this call killing anyone.
    /// </summary>
    private static void ForceBelowThreshold(CharacterBody body)
    {
        HealthComponent h = body.healthComponent;
        if (!h || !h.alive) return;
        h.Networkshield = 0f;
        h.Networkbarrier = 0f;
        h.Networkhealth = Mathf.Max(1f, h.fullHealth * 0.30f);
    }

    private static void KillAll(IEnumerable<CharacterBody> bodies)
    {
        foreach (CharacterBody body in bodies)
        {
            if (!body || !body.healthComponent || !body.healthComponent.alive)
            {
                continue;
            }

            // VoidDeath is applied with no attacker and no inflictor.
            body.healthComponent.Suicide(null, null, DamageType.VoidDeath);
        }
    }
}
