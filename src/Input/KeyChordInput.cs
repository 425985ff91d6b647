using System;
using UnityEngine;

namespace DallaTor.Input
{
    /// <summary>
    /// Polls the live Unity keyboard state for <see cref="KeyChord"/> bindings. Call only on the Unity main
    /// thread (MonoBehaviour Update), same as the rest of <see cref="UnityEngine.Input"/>.
    /// </summary>
    internal static class KeyChordInput
    {
        private static KeyCode[] _allKeys;

        /// <summary>
        /// Enum.GetValues allocates a new array per call, so the list is built once on first use
        /// and reused each frame; the lazy fill relies on main-thread access.
        /// </summary>
        private static KeyCode[] AllKeys => _allKeys ?? (_allKeys = (KeyCode[])Enum.GetValues(typeof(KeyCode)));

        /// <summary>Resolve a chord's primary key to a Unity <c>KeyCode</c>; false for unbound/unknown names.</summary>
        public static bool TryResolve(KeyChord chord, out KeyCode key)
        {
            key = KeyCode.None;
            if (chord.IsNone)
                return false;
            // Parsing ignores case, so "leftshift" or "return" resolve; a name that parses to
            // KeyCode.None counts as unbound.
            return Enum.TryParse(chord.Key, true, out key) && key != KeyCode.None;
        }

        /// <summary>True when <paramref name="key"/> is itself a modifier (so it can't be a chord's primary key).</summary>
        public static bool IsModifier(KeyCode key)
        {
            switch (key)
            {
                // Command and Windows keys are never captured as primary keys, but ModifiersMatch
                // does not read them, so they neither satisfy nor block a chord.
                case KeyCode.RightShift:
                case KeyCode.LeftShift:
                case KeyCode.RightControl:
                case KeyCode.LeftControl:
                case KeyCode.RightAlt:
                case KeyCode.LeftAlt:
                case KeyCode.RightCommand:
                case KeyCode.LeftCommand:
                case KeyCode.LeftWindows:
                case KeyCode.RightWindows:
                    return true;
            }

            return false;
        }

        /// <summary>
        /// True when the currently-held Ctrl/Alt/Shift state exactly matches the chord's modifier requirements,
        /// both directions — a chord with no modifiers only fires with no modifier held.
        /// </summary>
        public static bool ModifiersMatch(KeyChord chord)
        {
            bool ctrlDown = UnityEngine.Input.GetKey(KeyCode.LeftControl) || UnityEngine.Input.GetKey(KeyCode.RightControl);
            bool altDown = UnityEngine.Input.GetKey(KeyCode.LeftAlt) || UnityEngine.Input.GetKey(KeyCode.RightAlt);
            bool shiftDown = UnityEngine.Input.GetKey(KeyCode.LeftShift) || UnityEngine.Input.GetKey(KeyCode.RightShift);
            // Exact in both directions: Ctrl+F does not fire while Ctrl+Shift+F is held, and F
            // does not fire while Ctrl is held.
            return ctrlDown == chord.Ctrl && altDown == chord.Alt && shiftDown == chord.Shift;
        }

        /// <summary>
        /// A <see cref="KeyChord"/> for <paramref name="key"/> built from whatever Ctrl/Alt/Shift modifiers are
        /// currently held — used to capture a rebind while the user holds modifier keys.
        /// </summary>
        public static KeyChord CurrentChord(KeyCode key)
            => KeyChord.Of(
                key.ToString(),
                UnityEngine.Input.GetKey(KeyCode.LeftControl) || UnityEngine.Input.GetKey(KeyCode.RightControl),
                UnityEngine.Input.GetKey(KeyCode.LeftAlt) || UnityEngine.Input.GetKey(KeyCode.RightAlt),
                UnityEngine.Input.GetKey(KeyCode.LeftShift) || UnityEngine.Input.GetKey(KeyCode.RightShift));

        /// <summary>True when <paramref name="chord"/>'s key was pressed this frame and its modifiers are held.</summary>
        public static bool IsPressedThisFrame(KeyChord chord)
        {
            if (!TryResolve(chord, out var key))
                return false;
            // GetKeyDown holds only on the frame the key goes down, so modifiers must already be
            // held then; pressing them after the key does not fire.
            return UnityEngine.Input.GetKeyDown(key) && ModifiersMatch(chord);
        }

        /// <summary>
        /// While rebinding: grab whatever non-modifier key is pressed this frame, together with the held
        /// Ctrl/Alt/Shift (via <see cref="CurrentChord"/>). Mouse and joystick key codes are skipped so they
        /// never get captured as a binding.
        /// </summary>
        public static bool TryCapturePressed(out KeyChord chord)
        {
            // Escape is not skipped here, so a caller that treats Escape as cancel must check
            // EscapePressedThisFrame before capturing.
            chord = KeyChord.None;
            // anyKeyDown also counts mouse buttons, which the scan below filters out.
            if (!UnityEngine.Input.anyKeyDown)
                return false;

            foreach (var key in AllKeys)
            {
                // Skipping modifiers lets the user hold Ctrl and then press F to capture "Ctrl+F";
                // a modifier alone never completes a capture, and if several keys go down in one
                // frame the first in enum order wins.
                if (key == KeyCode.None || IsModifier(key))
                    continue;
                string name = key.ToString();
                if (name.StartsWith("Mouse", StringComparison.Ordinal) ||
                    name.StartsWith("Joystick", StringComparison.Ordinal))
                    continue;

                if (UnityEngine.Input.GetKeyDown(key))
                {
                    chord = CurrentChord(key);
                    return true;
                }
            }

            return false;
        }

        /// <summary>Escape-key-down this frame; used to back out of a rebind without changing anything.</summary>
        public static bool EscapePressedThisFrame => UnityEngine.Input.GetKeyDown(KeyCode.Escape);
    }
}
