/*
 * KeyChord is an immutable value for a key binding: one primary key name plus Ctrl, Alt and Shift
 * flags. Text enters through Of or TryParse, which both pass the key through NormalizeKey, so a
 * stored Key is either a canonical name or null. Format writes the config form that TryParse reads
 * back, and Display writes a menu label using FriendlyKey. TryGetTypedChar maps a chord to the
 * character it would type. Equality and hashing both re-normalise the key and ignore case, so they
 * stay consistent with each other.
 */
using System;
using System.Text;

namespace DallaTor.Input
{
    /// <summary>
    /// A keyboard chord: a primary key plus optional Ctrl/Alt/Shift modifiers.
    /// Immutable value type, comparison-friendly, serialisable as text.
    /// </summary>
    public readonly struct KeyChord : IEquatable<KeyChord>
    {
        /// <summary>Primary key, stored in canonical Unity name form (e.g. "Space", "F", "Escape", "Return"); null/empty = unbound.</summary>
        public readonly string Key;
        /// <summary>
        /// Modifier flags do not distinguish left and right keys; either physical key satisfies
        /// them.
        /// </summary>
        public readonly bool Ctrl;
        public readonly bool Alt;
        public readonly bool Shift;

        /// <summary>
        /// default leaves Key null and every modifier false, so IsNone is true and Format and
        /// Display return empty strings.
        /// </summary>
        public static readonly KeyChord None = default;

        /// <summary>
        /// Private, so every non-default value comes from Of or TryParse and holds a normalised
        /// key.
        /// </summary>
        private KeyChord(string key, bool ctrl, bool alt, bool shift)
        {
            Key = key;
            Ctrl = ctrl;
            Alt = alt;
            Shift = shift;
        }

        /// <summary>
        /// An empty Key counts as unbound just like null, though NormalizeKey never produces an
        /// empty string.
        /// </summary>
        public bool IsNone => string.IsNullOrEmpty(Key);

        /// <summary>Build a chord, normalising the key name and returning <see cref="None"/> if it is unusable.</summary>
        public static KeyChord Of(string key, bool ctrl = false, bool alt = false, bool shift = false)
        {
            // Of("esc", ctrl: true) stores "Escape" with Ctrl. A blank key returns None and drops
            // any requested modifiers.
            string normalized = NormalizeKey(key);
            if (normalized == null)
                return None;
            return new KeyChord(normalized, ctrl, alt, shift);
        }

        /// <summary>
        /// Parse a config-file chord such as "Space", "Ctrl+F", "Alt+Shift+K" or "Escape". Missing or duplicate
        /// primary key → false.
        /// </summary>
        public static bool TryParse(string text, out KeyChord chord)
        {
            chord = None;
            if (string.IsNullOrWhiteSpace(text))
                return false;

            // "Alt+Shift+K" splits into three tokens. The '+' key itself cannot be written this
            // way, because "Ctrl++" yields empty tokens and is rejected.
            string[] parts = text.Split('+');
            bool ctrl = false, alt = false, shift = false;
            string keyPart = null;
            foreach (var rawPart in parts)
            {
                string p = rawPart.Trim();
                // An empty token comes from a leading, trailing or doubled '+', and it fails the
                // whole parse rather than being skipped.
                if (p.Length == 0)
                    return false;
                // Tokens match case-insensitively and in any position, so "f+SHIFT" parses the
                // same as "Shift+F". A repeated modifier such as "Ctrl+Ctrl+F" is accepted.
                switch (p.ToUpperInvariant())
                {
                    case "CTRL":
                    case "CONTROL":
                        ctrl = true;
                        break;
                    case "ALT":
                    case "OPTION":
                        alt = true;
                        break;
                    case "SHIFT":
                        shift = true;
                        break;
                    default:
                        // Every token that is not a modifier word is taken as the primary key. So
                        // "Ctrl" alone leaves keyPart null and fails, even though NormalizeKey
                        // would map it to LeftControl.
                        if (keyPart != null)
                            return false; // two primary keys
                        keyPart = p;
                        break;
                }
            }

            if (keyPart == null)
                return false;
            string normalized = NormalizeKey(keyPart);
            if (normalized == null)
                return false;
            chord = new KeyChord(normalized, ctrl, alt, shift);
            return true;
        }

        /// <summary>Parse, falling back to <paramref name="fallback"/> when the text is empty/invalid.</summary>
        public static KeyChord ParseOrDefault(string text, KeyChord fallback)
            => TryParse(text, out var chord) ? chord : fallback;

        /// <summary>Canonical config-file form, e.g. "Ctrl+Shift+F". Empty string for <see cref="None"/>.</summary>
        public string Format()
        {
            // Modifiers are always written in the order Ctrl, Alt, Shift. For example,
            // "shift+ctrl+f" parses and formats as "Ctrl+Shift+F", which TryParse accepts
            // unchanged.
            if (IsNone)
                return string.Empty;
            var sb = new StringBuilder();
            if (Ctrl) sb.Append("Ctrl+");
            if (Alt) sb.Append("Alt+");
            if (Shift) sb.Append("Shift+");
            sb.Append(Key);
            return sb.ToString();
        }

        /// <summary>Human-readable label for menus, e.g. "Ctrl + Shift + F"; empty string for <see cref="None"/>.</summary>
        public string Display()
        {
            if (IsNone)
                return string.Empty;
            var sb = new StringBuilder();
            if (Ctrl) sb.Append("Ctrl + ");
            if (Alt) sb.Append("Alt + ");
            if (Shift) sb.Append("Shift + ");
            // The key goes through FriendlyKey, so Ctrl+Return shows as "Ctrl + Enter" while
            // Format still writes "Ctrl+Return".
            sb.Append(FriendlyKey(Key));
            return sb.ToString();
        }

        /// <summary>
        /// Whether this chord maps onto a typeable character (Shift resolves the shifted variant — Shift+F is 'F',
        /// Shift+Alpha2 is '@'). Chords holding Ctrl or Alt never produce a character.
        /// </summary>
        public bool TryGetTypedChar(out char typed)
        {
            // typed is set before any early return, so a false result always leaves '\0'.
            typed = '\0';
            if (IsNone)
                return false;
            // Ctrl and Alt chords are editing/shortcut chords, not typing.
            if (Ctrl || Alt)
                return false;
            // Only Shift reaches the static overload; Ctrl and Alt were already ruled out above.
            return TryGetTypedChar(Key, Shift, out typed);
        }

        /// <summary>See <see cref="TryGetTypedChar(out char)"/>. <paramref name="key"/> is the canonical name.</summary>
        public static bool TryGetTypedChar(string key, bool shift, out char typed)
        {
            typed = '\0';
            if (string.IsNullOrEmpty(key))
                return false;
            // Trimming tolerates padded input, but single letters must already be uppercase. "f"
            // misses the 'A'–'Z' test and the switch below, so it returns false.
            string normalized = key.Trim();
            if (normalized.Length == 1)
            {
                char ch = normalized[0];
                if (ch >= 'A' && ch <= 'Z')
                {
                    // Shift picks the case: "F" with Shift gives 'F', and without Shift gives 'f'.
                    typed = shift ? ch : char.ToLowerInvariant(ch);
                    return true;
                }

                // A bare digit ignores Shift. "2" with Shift still gives '2', unlike "Alpha2",
                // which gives '@'.
                if (ch >= '0' && ch <= '9')
                {
                    typed = ch;
                    return true;
                }
            }

            // Matching is case-insensitive. Each top-row and punctuation key has a fixed shifted
            // symbol, Space ignores Shift, and keypad keys always give their unshifted character.
            switch (normalized.ToUpperInvariant())
            {
                case "ALPHA0":
                    typed = shift ? ')' : '0';
                    return true;
                case "ALPHA1":
                    typed = shift ? '!' : '1';
                    return true;
                case "ALPHA2":
                    typed = shift ? '@' : '2';
                    return true;
                case "ALPHA3":
                    typed = shift ? '#' : '3';
                    return true;
                case "ALPHA4":
                    typed = shift ? '$' : '4';
                    return true;
                case "ALPHA5":
                    typed = shift ? '%' : '5';
                    return true;
                case "ALPHA6":
                    typed = shift ? '^' : '6';
                    return true;
                case "ALPHA7":
                    typed = shift ? '&' : '7';
                    return true;
                case "ALPHA8":
                    typed = shift ? '*' : '8';
                    return true;
                case "ALPHA9":
                    typed = shift ? '(' : '9';
                    return true;
                case "SPACE":
                    typed = ' ';
                    return true;
                case "PERIOD":
                    typed = shift ? '>' : '.';
                    return true;
                case "COMMA":
                    typed = shift ? '<' : ',';
                    return true;
                case "SEMICOLON":
                    typed = shift ? ':' : ';';
                    return true;
                case "SLASH":
                    typed = shift ? '?' : '/';
                    return true;
                case "BACKSLASH":
                    typed = shift ? '|' : '\\';
                    return true;
                case "QUOTE":
                    typed = shift ? '"' : '\'';
                    return true;
                case "LEFTBRACKET":
                    typed = shift ? '{' : '[';
                    return true;
                case "RIGHTBRACKET":
                    typed = shift ? '}' : ']';
                    return true;
                case "BACKQUOTE":
                    typed = shift ? '~' : '`';
                    return true;
                case "MINUS":
                    typed = shift ? '_' : '-';
                    return true;
                case "EQUALS":
                    typed = shift ? '+' : '=';
                    return true;
                case "KEYPADPERIOD":
                    typed = '.';
                    return true;
                case "KEYPADDIVIDE":
                    typed = '/';
                    return true;
                case "KEYPADMULTIPLY":
                    typed = '*';
                    return true;
                case "KEYPADMINUS":
                    typed = '-';
                    return true;
                case "KEYPADPLUS":
                    typed = '+';
                    return true;
                case "KEYPAD0":
                    typed = '0';
                    return true;
                case "KEYPAD1":
                    typed = '1';
                    return true;
                case "KEYPAD2":
                    typed = '2';
                    return true;
                case "KEYPAD3":
                    typed = '3';
                    return true;
                case "KEYPAD4":
                    typed = '4';
                    return true;
                case "KEYPAD5":
                    typed = '5';
                    return true;
                case "KEYPAD6":
                    typed = '6';
                    return true;
                case "KEYPAD7":
                    typed = '7';
                    return true;
                case "KEYPAD8":
                    typed = '8';
                    return true;
                case "KEYPAD9":
                    typed = '9';
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Snap an arbitrary key name to a canonical Unity <c>KeyCode</c> name (case-insensitive, with common
        /// aliases). Returns null if the name is blank.
        /// </summary>
        public static string NormalizeKey(string key)
        {
            // A null or whitespace-only name is the only input that yields null. Of and TryParse
            // treat that null as unusable.
            if (string.IsNullOrWhiteSpace(key))
                return null;
            string trimmed = key.Trim();
            string upper = trimmed.ToUpperInvariant();

            // Aliases match on the uppercased text, so "enter", "Enter" and "RETURN" all become
            // "Return". The words "Ctrl" and "Control" become "LeftControl" here.
            switch (upper)
            {
                case "ENTER": return "Return";
                case "RETURN": return "Return";
                case "ESC": return "Escape";
                case "ESCAPE": return "Escape";
                case "SPACE": return "Space";
                case "SPACEBAR": return "Space";
                case "TAB": return "Tab";
                case "BACKSPACE": return "Backspace";
                case "DELETE": return "Delete";
                case "UP": return "UpArrow";
                case "DOWN": return "DownArrow";
                case "LEFT": return "LeftArrow";
                case "RIGHT": return "RightArrow";
                case "CONTROL": return "LeftControl";
                case "CTRL": return "LeftControl";
            }

            // Single letter / digit.
            if (trimmed.Length == 1)
                return trimmed.ToUpperInvariant();

            // Function keys: "F" followed by digits.
            if (trimmed.Length >= 2 && (trimmed[0] == 'f' || trimmed[0] == 'F'))
            {
                // "f12" gives tail "12" and returns "F12". "Fx" fails the digit check and is
                // returned unchanged further down. A single "F" never reaches here because the
                // one-character rule catches it first.
                string tail = trimmed.Substring(1);
                bool allDigits = tail.Length > 0;
                foreach (var ch in tail)
                {
                    if (ch < '0' || ch > '9')
                    {
                        allDigits = false;
                        break;
                    }
                }

                // The prefix is always rewritten as uppercase 'F', whatever case was typed.
                if (allDigits)
                    return "F" + tail;
            }

            // Trust anything else as already being a Unity KeyCode name; KeyChordInput resolves it with a
            // case-insensitive Enum.TryParse later.
            return trimmed;
        }

        /// <summary>UI-friendly rendering of a key name (replaces "Return" with "Enter", arrows with symbols, ...).</summary>
        public static string FriendlyKey(string key)
        {
            // Normalising first lets aliases render too: "esc" becomes "Escape", which becomes
            // "Esc". "LeftShift" passes through NormalizeKey unchanged and then shows as "Shift".
            switch (NormalizeKey(key))
            {
                case "Return": return "Enter";
                case "Escape": return "Esc";
                case "UpArrow": return "↑";
                case "DownArrow": return "↓";
                case "LeftArrow": return "←";
                case "RightArrow": return "→";
                case "LeftShift":
                case "RightShift": return "Shift";
                case "LeftControl":
                case "RightControl": return "Ctrl";
                case "LeftAlt":
                case "RightAlt": return "Alt";
                default: return NormalizeKey(key) ?? string.Empty;
            }
        }

        /// <summary>
        /// Both keys are re-normalised and compared ignoring case. "PageUp" and "pageup" are left
        /// as typed by NormalizeKey but still compare equal. A null Key equals another null Key, so
        /// default equals None.
        /// </summary>
        public bool Equals(KeyChord other)
            => string.Equals(NormalizeKey(Key), NormalizeKey(other.Key), StringComparison.OrdinalIgnoreCase)
               && Ctrl == other.Ctrl && Alt == other.Alt && Shift == other.Shift;

        public override bool Equals(object obj) => obj is KeyChord other && Equals(other);

        /// <summary>
        /// Hashing uses the same normalised, case-insensitive key as Equals, so chords that compare
        /// equal also hash equal, as dictionary keys require.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                // A null Key hashes to 0.
                int hash = Key == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(NormalizeKey(Key));
                // Each step multiplies by 397 and mixes in a distinct bit (1, 2 or 4) per
                // modifier. unchecked lets the multiplications wrap instead of throwing on
                // overflow.
                hash = (hash * 397) ^ (Ctrl ? 1 : 0);
                hash = (hash * 397) ^ (Alt ? 2 : 0);
                hash = (hash * 397) ^ (Shift ? 4 : 0);
                return hash;
            }
        }

        /// <summary>
        /// Both operators defer to Equals, so they carry the same normalisation and
        /// case-insensitivity.
        /// </summary>
        public static bool operator ==(KeyChord left, KeyChord right) => left.Equals(right);
        public static bool operator !=(KeyChord left, KeyChord right) => !left.Equals(right);

        /// <summary>
        /// Returning Format makes string interpolation produce the config-file text, and the empty
        /// string for None.
        /// </summary>
        public override string ToString() => Format();
    }
}
