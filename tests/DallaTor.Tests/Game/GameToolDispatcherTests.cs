/*
 * Drives GameToolDispatcher the way the plugin does. Begin either answers at once (errors and
 * cache hits) or returns null and leaves the call pending. Tick, given a millisecond budget,
 * advances the pending calls and hands each finished outcome to a callback. The tests pin down the
 * read cache (keyed by save, tool and arguments, with a five-second lifetime), the limit of four
 * pending calls, how the budget is shared between calls, timeouts, error codes, and what happens
 * when the save ends or changes. Each test starts from a freshly loaded demo save. The game
 * collection runs these tests one at a time with the other tests that share the same static game
 * state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DallaTor.Common.Json;
using DallaTor.Game;
using DallaTor.Game.Tools;
using Xunit;
using static DallaTor.Tests.Game.Demo;

namespace DallaTor.Tests.Game
{
    /// <summary>The dispatcher's rules, driven as Plugin drives it (Begin, then Tick each frame).</summary>
    [Collection("game")]
    public class GameToolDispatcherTests
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so this field is a fresh dispatcher in
        /// every test.
        /// </summary>
        private readonly GameToolDispatcher _tools = new GameToolDispatcher(Plugin.Log);

        public GameToolDispatcherTests() { Load(); }

        private GameToolOutcome Begin(string name, string args = "{}", int timeoutMs = 0)
        {
            // Every call made through this helper uses call id c1, which the save-change test
            // reads back from the cancelled outcome.
            return _tools.Begin("c1", name, JsonValue.Parse(args), timeoutMs);
        }

        [Fact]
        public void ReadResultsAreCachedFiveSecondsPerSaveToolAndArgs()
        {
            Run(_tools, "game_get_power", "{\"planetId\":102,\"x\":[1,2]}");
            // This call lists the same members in a different order and still hits the cache, so
            // the cache key does not depend on member order in the arguments.
            GameToolOutcome hit = Begin("game_get_power", "{\"x\":[1,2],\"planetId\":102}");
            Assert.True(hit.Ok);
            Assert.True(hit.Meta["cached"].AsBool());
            Assert.Equal(4002.0, hit.Data["demandKw"].AsDouble());
            // A null outcome means the call was queued rather than answered, that is, a cache
            // miss: another planetId, or another tool with the same arguments, has its own entry.
            Assert.Null(Begin("game_get_power", "{\"planetId\":201,\"x\":[1,2]}"));
            Assert.Null(Begin("game_get_planets", "{\"planetId\":102,\"x\":[1,2]}"));
            // Exports are never cached.
            Run(_tools, "game_export_text");
            Assert.Null(Begin("game_export_text"));
            // Ends the calls left pending by the misses above; the cached entries survive, as the
            // hit after Load shows.
            _tools.CancelAll("test");
            // Another save (another creation time) has its own entries.
            GameMain.data.gameDesc.creationTime = GameMain.data.gameDesc.creationTime.AddDays(1);
            Assert.Null(Begin("game_get_power", "{\"x\":[1,2],\"planetId\":102}"));
            _tools.CancelAll("test");
            // Load restores the demo save's creation time, so the entry stored by the first Run is
            // found again.
            Load();
            Assert.True(Begin("game_get_power", "{\"x\":[1,2],\"planetId\":102}").Meta["cached"].AsBool());
            // Sleeping 5.1 s outlasts the five-second lifetime, so the same call misses.
            Thread.Sleep(5100);
            Assert.Null(Begin("game_get_power", "{\"x\":[1,2],\"planetId\":102}"));
        }

        [Fact]
        public void AFifthConcurrentCallIsBusy()
        {
            // Four pending calls with distinct arguments, so none of them is a cache hit.
            for (int i = 0; i < 4; i++) Assert.Null(_tools.Begin("c" + i, "game_get_research", JsonValue.Parse("{\"n\":" + i + "}"), 0));
            Assert.Equal(4, _tools.PendingCount);
            Assert.Equal("busy", Begin("game_get_overview").ErrorCode);
            List<string> done = new List<string>();
            // A 100 ms budget finishes all four, and the order shows that the most recently begun
            // call completes first.
            _tools.Tick(100, o => done.Add(o.CallId + ":" + o.Ok));
            Assert.Equal("c3:True,c2:True,c1:True,c0:True", string.Join(",", done));
            // With the queue empty again, the same call that was refused is accepted.
            Assert.Null(Begin("game_get_overview"));
        }

        [Fact]
        public void ACallThatSpendsTheWholeBudgetEveryFrameLetsAnOlderCallRun()
        {
            // A planet scan over many veins takes many frames at 1 ms each; the power call before it takes one.
            PlanetData planet = GameMain.galaxy.PlanetById(102);
            // 300000 copies of one vein make the planet scan long enough to need many 1 ms ticks.
            planet.runtimeVeinPool = Enumerable.Repeat(planet.runtimeVeinPool[1], 300000).ToArray();
            planet.runtimeVeinCursor = planet.runtimeVeinPool.Length;
            Assert.Null(_tools.Begin("power", "game_get_power", JsonValue.Parse("{}"), 0));
            Assert.Null(_tools.Begin("planet", "game_get_planet", JsonValue.Parse("{\"planetId\":102}"), 0));
            List<string> done = new List<string>();
            while (_tools.PendingCount > 0) _tools.Tick(1, o => done.Add(o.CallId + ":" + o.Ok));
            Assert.Equal("power:True,planet:True", string.Join(",", done));
        }

        [Fact]
        public void ACallPastItsTimeoutFails()
        {
            // A 1 ms timeout that has already passed by the time Tick first runs.
            Assert.Null(Begin("game_get_research", "{}", 1));
            Thread.Sleep(20);
            GameToolOutcome outcome = null;
            _tools.Tick(2, o => outcome = o);
            Assert.Equal("timeout", outcome.ErrorCode);
            // The timed-out call is removed from the pending set.
            Assert.Equal(0, _tools.PendingCount);
        }

        [Fact]
        public void UnknownToolsBadArgsAndFailingJobsAreErrors()
        {
            // Unknown tool names and bad argument values are answered by Begin itself rather than
            // queued.
            Assert.Equal("tool_not_found", Begin("game_get_weather").ErrorCode);
            Assert.Equal("invalid_args", Begin("game_get_planet", "{\"veins\":\"everything\"}").ErrorCode);
            // A job that throws while it runs (no player: not in game for the tether list).
            GameMain.mainPlayer = null;
            GameToolOutcome failed = Run(_tools, "game_tether_list");
            Assert.Equal("internal", failed.ErrorCode);
            Assert.True(failed.Data.IsNull);
        }

        [Fact]
        public void OutsideASaveCallsAreRefusedAndPendingOnesEnd()
        {
            Assert.Null(Begin("game_get_overview"));
            // Leaving the game while a call is pending: the next Tick ends that call with
            // not_in_game, and new calls are refused the same way.
            GameMain.isRunning = false;
            GameToolOutcome ended = null;
            _tools.Tick(2, o => ended = o);
            Assert.Equal("not_in_game", ended.ErrorCode);
            Assert.Equal("not_in_game", Begin("game_get_overview").ErrorCode);
            Assert.Equal(string.Empty, Begin("game_get_overview").Meta["saveKey"].AsString());
        }

        [Fact]
        public void ASaveChangeCancelsPendingCallsAsPluginDoes()
        {
            Run(_tools, "game_get_power");
            Assert.Null(Begin("game_get_planets"));
            // Plugin.SyncSaveBinding on a new save key: CancelAll reports each call, then ClearCache.
            List<GameToolOutcome> cancelled = new List<GameToolOutcome>();
            // Only the still-pending planets call is reported; the earlier power call had already
            // finished.
            _tools.CancelAll("存档切换", cancelled.Add);
            // Clearing the cache makes the power call, cached by the Run above, miss again.
            _tools.ClearCache();
            Assert.Equal("c1 cancelled 存档切换", cancelled[0].CallId + " " + cancelled[0].ErrorCode + " " + cancelled[0].ErrorMessage);
            Assert.Single(cancelled);
            Assert.Null(Begin("game_get_power"));
        }
    }
}
