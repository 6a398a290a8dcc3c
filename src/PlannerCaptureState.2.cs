using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace TunnelheimBuildingFix
{
    internal sealed class PlannerCaptureState
    {
        private bool armed;
        private int releaseFrames;

        internal bool Capturing { get; private set; }
        internal bool Draining { get; private set; }
        internal bool Blocking { get { return Capturing || Draining; } }

        internal void Tick(bool visible, bool focused, bool otherUi, bool modal, bool held, bool mouseHeld)
        {
            bool was = Capturing;
            // Losing visibility or focus, or another UI taking over, drops capture and disarms the
            // key until it is released.
            if (!visible || !focused || otherUi) { Capturing = false; armed = false; }
            else
            {
                // Arming requires the key to be seen released first, so a press that was already
                // held does not start capturing.
                if (!held) armed = true;
                Capturing = modal || (held && armed);
            }

            // After capture ends, input stays blocked for 2 more frames once the mouse is
            // released, so the release click is not passed on to the game.
            if (was && !Capturing) { Draining = true; releaseFrames = 2; }
            if (Draining && !Capturing && !mouseHeld)
            {
                if (releaseFrames > 0) { releaseFrames--; return; }
                Draining = false;
            }
        }
        internal void Suspend() { if (Capturing) { Draining = true; releaseFrames = 2; } Capturing = false; armed = false; }
    }
}
