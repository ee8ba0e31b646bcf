using System;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace VoidCoinFlip;

/// <summary>
/// Ends the Void Fields on a won flip the way the last charged cell would, and keeps the cell
/// vents out of use while the win stands.
/// </summary>
internal static class VoidFieldsCompletion
{
    private const string MissionCompletedStateName = "EntityStates.Missions.Arena.MissionCompleted";

    /// <summary>
    /// Moves the arena's mission into its completed state, which opens the exit portal. False when
    /// there is no arena mission or that state can't be reached.
    /// </summary>
    public static bool Finish()
    {
        ArenaMissionController mission = ArenaMissionController.instance;
        if (!mission)
        {
            return false;
        }

        // Reached by name, like the Fuel Array's states, so no compile-time reference is needed.
        Type completedType = AccessTools.TypeByName(MissionCompletedStateName);
        EntityStateMachine machine = AccessTools.Field(typeof(ArenaMissionController), "mainStateMachine")?.GetValue(mission) as EntityStateMachine;

        if (completedType == null || !machine)
        {
            VoidCoinFlipPlugin.Log.LogWarning("Couldn't reach the Void Fields' completed state.");
            return false;
        }

        machine.SetNextState((EntityStates.EntityState)Activator.CreateInstance(completedType));
        VoidCoinFlipPlugin.Log.LogInfo("Void Fields completed by the wager.");
        return true;
    }

    /// <summary>No cell vent can be started.</summary>
    public static void LockVents()
    {
        ArenaMissionController mission = ArenaMissionController.instance;
        if (!mission || mission.nullWards == null)
        {
            return;
        }

        foreach (GameObject ward in mission.nullWards)
        {
            PurchaseInteraction vent = ward ? ward.GetComponent<PurchaseInteraction>() : null;
            if (vent && vent.available)
            {
                vent.SetAvailable(false);
            }
        }
    }

    /// <summary>Removes the vent still waiting in its ready state, the one the shrine stood by, for every player.</summary>
    public static void RemoveReadyVent()
    {
        GameObject vent = VoidCoinFlipPlugin.FindReadyVent();
        if (vent)
        {
            NetworkServer.Destroy(vent);
        }
    }
}
