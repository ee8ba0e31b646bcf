using RoR2;
using UnityEngine;

namespace VoidCoinFlip;

/// <summary>
/// The wager shrine's look and voice. Apply tints the shrine the void purple of the wager's chat
/// lines and adds this component, which speaks a random line to the player at this keyboard when
/// they come within hearing range and then every VoiceInterval seconds while they stay.
/// </summary>
internal class WagerShrineVisuals : MonoBehaviour
{
    public static bool VoiceEnabled = true;
    public static float VoiceVolume = 1.5f;
    public static float VoiceInterval = 20f;
    public static float VoiceRange = 18f;

    // #c08cff, the colour of the wager's broadcasts.
    private static readonly Color VoidPurple = new(192f / 255f, 140f / 255f, 1f);

    private bool inRange;
    private float nextLineAt;
    private bool spoke;

    public static void Apply(GameObject shrine)
    {
        foreach (Renderer renderer in shrine.GetComponentsInChildren<Renderer>())
        {
            renderer.material.color = VoidPurple;
        }

        // Added once, so a shrine decorated twice still has one voice.
        if (!shrine.GetComponent<WagerShrineVisuals>())
        {
            shrine.AddComponent<WagerShrineVisuals>();
        }
    }

    private void Update()
    {
        if (!VoiceEnabled || ShrineVoice.Lines.Count == 0)
        {
            return;
        }

        CharacterBody listener = LocalUserManager.GetFirstLocalUser()?.cachedBody;
        Vector3 offset = listener ? transform.position - listener.transform.position : Vector3.zero;

        if (!listener || offset.magnitude > VoiceRange)
        {
            inRange = false;
            return;
        }

        // Coming into range speaks at once; staying in range speaks again every VoiceInterval.
        if (!inRange)
        {
            inRange = true;
            nextLineAt = Time.time;
        }

        if (Time.time < nextLineAt)
        {
            return;
        }

        nextLineAt = Time.time + VoiceInterval;

        // Where the shrine stands beside the listener's facing: -1 on their left, 1 on their right,
        // 0 straight ahead, behind, or when they stand on it.
        float pan = offset.sqrMagnitude < 0.01f ? 0f : Mathf.Clamp(Vector3.Dot(offset.normalized, listener.transform.right), -1f, 1f);
        ShrineVoice.Play(ShrineVoice.Lines[Random.Range(0, ShrineVoice.Lines.Count)], VoiceVolume, pan);
        spoke = true;
    }

    private void OnDestroy()
    {
        if (spoke)
        {
            ShrineVoice.Stop();
        }
    }
}
