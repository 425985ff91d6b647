using System;
using System.IO;
using BepInEx.Logging;
using DallaTor.Common.Json;
using DallaTor.Game.Tools;
using UnityEngine;
using Xunit;

namespace DallaTor.Tests.Game
{
    /// <summary>Tests that touch the static game state run one at a time, after the others.</summary>
    [CollectionDefinition("game", DisableParallelization = true)]
    public sealed class GameCollection { }

    /// <summary>Enters the demo save (stubs/Game/demo) and drives tools the way Plugin does.</summary>
    internal static class Demo
    {
        public static readonly string Dir = Path.Combine(AppContext.BaseDirectory, "demo");
        private static int _calls;

        /// <summary>A fresh copy of the demo prototypes and save, so no test sees another's changes.</summary>
        public static void Load()
        {
            TestLog.Ensure();
            GameLoader.LoadPrototypes(Path.Combine(Dir, "prototypes.json"));
            GameLoader.LoadSave(Path.Combine(Dir, "demo-save.json"));
            GameGoals.Reset();
            GameTether.Clear();
        }

        /// <summary>Begin, then one dispatcher Tick per frame until the outcome arrives.</summary>
        public static GameToolOutcome Run(GameToolDispatcher tools, string name, string args = "{}", int timeoutMs = 0)
        {
            string callId = "run-" + (++_calls);
            GameToolOutcome outcome = tools.Begin(callId, name, JsonValue.Parse(args), timeoutMs);
            for (int frame = 0; outcome == null && frame < 200; frame++)
            {
                Engine.Tick(1f / 60f);
                tools.Tick(2, done => { if (done.CallId == callId) outcome = done; });
            }
            Assert.NotNull(outcome);
            return outcome;
        }

        /// <summary>The data of a successful call on a fresh dispatcher.</summary>
        public static JsonValue Data(string name, string args = "{}")
        {
            GameToolOutcome outcome = Run(new GameToolDispatcher(Plugin.Log), name, args);
            Assert.True(outcome.Ok, outcome.ErrorCode + " " + outcome.ErrorMessage);
            return outcome.Data;
        }

        /// <summary>One member of each element of a JSON array, e.g. the ids of rows.</summary>
        public static string Column(JsonValue array, string key)
        {
            System.Collections.Generic.List<string> values = new System.Collections.Generic.List<string>();
            foreach (JsonValue item in array.Items) values.Add(item[key].IsString ? item[key].AsString() : item[key].ToJson());
            return string.Join(",", values);
        }
    }
}
