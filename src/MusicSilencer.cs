using System;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace VoidCoinFlip;

/// <summary>
/// Silences the level music in the Null Ward arena while no ward is active or complete, after a
/// won wager, and on clients once every ward is complete. MusicController consults the
/// pickTrackHook on every track pick, so returning a null definition picks no track.
/// </summary>
internal static class MusicSilencer
{
    public static bool Enabled = true;
    public static bool WagerWon;

    private const string WardStateNamespace = "EntityStates.Missions.Arena.NullWard";

    public static void Install()
    {
        MusicController.pickTrackHook += OnPickTrack;
    }

    public static void Uninstall()
    {
        MusicController.pickTrackHook -= OnPickTrack;
    }

    /// <summary>
    /// Runs on every track pick, so the silence is reapplied each time the music would change.
    /// </summary>
    private static void OnPickTrack(MusicController controller, ref MusicTrackDef newTrack)
    {
        try
        {
            if (Enabled && ShouldBeSilent())
            {
                newTrack = null;
            }
        }
        catch (Exception ex)
        {
            // After one exception silencing stays off until Enabled is set again, so a broken
            // lookup can't throw on every pick.
            Enabled = false;
            VoidCoinFlipPlugin.Log.LogWarning($"Music silencing turned off after an error. {ex.Message}");
        }
    }

    private static bool ShouldBeSilent()
    {
        ArenaMissionController controller = ArenaMissionController.instance;
        // Outside the arena nothing is silenced, even after a won wager.
        if (!controller || controller.nullWards == null)
        {
            return false;
        }

        if (WagerWon)
        {
            return true;
        }

        int started = 0;
        int finished = 0;
        int wards = 0;

        foreach (GameObject ward in controller.nullWards)
        {
            if (!ward)
            {
                continue;
            }

            wards++;
            string state = WardState(ward);
            if (state == "Active")
            {
                started++;
            }
            else if (state == "Complete")
            {
                // A complete ward counts as started too, so only wards that are neither active
                // nor complete keep the music playing.
                started++;
                finished++;
            }
        }

        // Clients also go quiet once every live ward is complete; wards > 0 keeps an empty list
        // from matching.
        if (!NetworkServer.active && wards > 0 && finished == wards)
        {
            return true;
        }

        // True when no ward is active or complete, for example when every ward is still idle.
        if (started == 0)
        {
            return true;
        }

        return false;
    }

    /// <summary>The Null Ward's entity-state type name, or null when the ward has no live state machine.</summary>
    internal static string WardState(GameObject ward)
    {
        EntityStateMachine[] machines = ward.GetComponents<EntityStateMachine>();

        foreach (EntityStateMachine machine in machines)
        {
            EntityStates.EntityState state = machine.state;

            // Only states from the Null Ward namespace count, so other machines on the same object
            // are ignored.
            if (state != null && state.GetType().Namespace == WardStateNamespace)
            {
                return state.GetType().Name;
            }
        }

        return null;
    }
}
