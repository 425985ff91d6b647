/*
 * Tests for key chords: text parses to a KeyChord, formats back in one canonical form and reparses
 * to an equal value. Text without exactly one key falls back to a supplied default, and chords
 * resolve to Unity key codes.
 */
using DallaTor.Input;
using UnityEngine;
using Xunit;

namespace DallaTor.Tests.Input
{
    public class KeyChordTests
    {
        [Theory]
        [InlineData("R", "R")]
        [InlineData("ctrl+r", "Ctrl+R")]
        [InlineData("Shift+Alt+K", "Alt+Shift+K")]
        [InlineData("Control+Return", "Ctrl+Return")]
        [InlineData("f8", "F8")]
        public void ParsesAndFormatsCanonically(string text, string formatted)
        {
            Assert.True(KeyChord.TryParse(text, out KeyChord chord));
            Assert.Equal(formatted, chord.Format());
            // Round trip: the formatted text must parse back to an equal chord, so Format and
            // TryParse have to stay in agreement.
            Assert.True(KeyChord.TryParse(chord.Format(), out KeyChord again));
            Assert.Equal(chord, again);
        }

        [Theory]
        [InlineData("")]
        [InlineData("Ctrl+")]
        [InlineData("Ctrl++")]
        [InlineData("A+B")]
        public void RefusesChordsWithoutOneKey(string text)
        {
            Assert.False(KeyChord.TryParse(text, out _));
            Assert.Equal(KeyChord.Of("F8"), KeyChord.ParseOrDefault(text, KeyChord.Of("F8")));
        }

        [Fact]
        public void ResolvesToUnityKeyCodes()
        {
            Assert.True(KeyChordInput.TryResolve(KeyChord.Of("Return", ctrl: true), out KeyCode code));
            Assert.Equal(KeyCode.Return, code);
            // KeyChord.None has no key, so it resolves to nothing.
            Assert.False(KeyChordInput.TryResolve(KeyChord.None, out _));
            Assert.True(KeyChordInput.IsModifier(KeyCode.LeftControl));
        }
    }
}
