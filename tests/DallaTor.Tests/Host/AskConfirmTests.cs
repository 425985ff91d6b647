/*
 * Drives the plugin's chat window through PluginHarness as a player would. The tests send slash
 * commands that make the sidecar raise ask_user questions or write tool calls, answer them with
 * clicks and key presses, and then check the panel texts, the status line, the transcript, the
 * game state and the steps the sidecar saved. Submit, Wait, Reply and Open handle the
 * frame-by-frame timing. SidecarStep reads the sidecar's saved conversations from disk.
 * Confirmation and the Received delegate are reached by reflection so that time can be shifted and
 * raw calls injected. Each test builds its own harness, and the "plugin" collection keeps them
 * from running together.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using DallaTor.Common.Json;
using DallaTor.Common.Transport;
using DallaTor.Core;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace DallaTor.Tests.Host
{
    /// <summary>
    /// The ask panel, the write confirmation, the advisor banners and the debug commands, driven
    /// as the player does against the stand-in sidecar's real tool calls and confirm requests.
    /// </summary>
    [Collection("plugin")]
    public sealed class AskConfirmTests
    {
        /// <summary>
        /// UI paths are relative to the panel root and used as written, including their spellings.
        /// </summary>
        private const string Input = "content-column/input/editor/scroll-view/viewport/content/InputField";
        private const string Device = "content-column/choose/voting-device/";
        /// <summary>
        /// A slash command that makes the sidecar issue a game_set_research call for tech 1101.
        /// That call needs confirmation unless the permission level allows it.
        /// </summary>
        private const string SetResearch = "/game_set_research {\"techId\":1101}";

        /// <summary>
        /// The choose area is shown only while an ask or a confirmation is waiting.
        /// </summary>
        private static bool Showing(PluginHarness h) { return h.Panel.Find("content-column/choose").gameObject.activeInHierarchy; }

        private static string Text(PluginHarness h, string path) { return h.Panel.Find(Device + path).GetComponent<Text>().text; }

        /// <summary>
        /// n is the option's number in the panel path.
        /// </summary>
        private static void Option(PluginHarness h, int n) { h.Click(Device + "answer-grop/answer-option-" + n + "/hit"); }

        /// <summary>
        /// The current tech of the loaded save. 1002 means a refused write left it unchanged, and
        /// 1101 means the write went through.
        /// </summary>
        private static int Research { get { return GameMain.history.currentTech; } }

        /// <summary>Enter, then the frame that sends; with thenClose the close button before a frame handles any answer.</summary>
        private static void Submit(PluginHarness h, string text, bool thenClose = false)
        {
            // Clicking the field focuses it, and that needs a frame before typing takes effect.
            Assert.True(EventSystem.Click(h.Panel.Find(Input).gameObject));
            h.Frames();
            Assert.True(InputField.Type(text));
            UnityEngine.Input.PressKey(KeyCode.Return);
            // The key is held for one frame and released on the next, so both the press and the
            // release are seen.
            h.Frames();
            UnityEngine.Input.ReleaseKey(KeyCode.Return);
            h.Frames();
            if (!thenClose) return;
            Assert.True(EventSystem.Click(h.Panel.Find("panel-bg/btn-box/close-wnd-btn").gameObject));
            h.Frames();
        }

        /// <summary>Until the condition holds; a failure shows the status and the transcript.</summary>
        private static void Wait(PluginHarness h, Func<bool> condition, string what)
        {
            // Only a harness timeout is caught. It becomes a failure that shows the status and the
            // full transcript.
            try { h.Until(condition); }
            catch (Xunit.Sdk.XunitException) { Assert.Fail("no " + what + " (status " + h.Status + ") in:\n" + h.Transcript); }
        }

        private static void Shows(PluginHarness h, string part) { if (!h.Transcript.Contains(part)) Assert.Fail("no \"" + part + "\" in:\n" + h.Transcript); }

        /// <summary>Until the text shows and the turn is over (the stop button gone, the status ready).</summary>
        private static void Reply(PluginHarness h, string part)
        {
            GameObject stop = h.Panel.Find("content-column/input/editor/tool-bar/break-button").gameObject;
            // All three must hold: the text alone may appear while the turn is still streaming.
            Wait(h, () => h.Transcript.Contains(part) && h.Status == "就绪" && !stop.activeSelf, "\"" + part + "\"");
        }

        private static void Panel(PluginHarness h) { Wait(h, () => Showing(h), "panel"); }

        /// <summary>Opens the window once the save's conversation is bound (a message sent before would have none).</summary>
        private static void Open(PluginHarness h)
        {
            // R opens the window. The index gains a "新对话" entry once the save's conversation is
            // bound.
            h.Press(KeyCode.R);
            Wait(h, () => PluginHarness.Texts(h.Panel.Find("chat-index")).Contains("新对话"), "conversation in the index");
        }

        private static ConfirmationService Confirmation(PluginHarness h)
        {
            // Reads the plugin's private _confirmation field, so renaming that field breaks these
            // tests.
            return (ConfirmationService)typeof(Plugin).GetField("_confirmation", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(h.Plugin);
        }

        /// <summary>The sidecar's record of the tool's last call (its stored turn step: ok, summary, detail = the data it got).</summary>
        private static JsonValue SidecarStep(PluginHarness h, string tool)
        {
            // Every save file and conversation is scanned. The last matching step in enumeration
            // order wins, and the result is null if none matches.
            JsonValue last = null;
            foreach (string file in Directory.GetFiles(Path.Combine(h.Root, "data", "saves"), "*.json"))
                foreach (JsonValue conv in JsonValue.Parse(File.ReadAllText(file))["conversations"].Items)
                    foreach (JsonValue message in conv["history"].Items)
                        foreach (JsonValue step in message["steps"].Items)
                            if (step["name"].AsString() == tool) last = step;
            return last;
        }

        private static void KillSidecar(PluginHarness h)
        {
            // The sidecar's process id comes from its runtime file. After the kill, the wait lasts
            // until the client leaves Ready.
            int pid = JsonValue.Parse(File.ReadAllText(Path.Combine(h.Root, "data", "runtime.json")))["pid"].AsInt();
            using (Process p = Process.GetProcessById(pid)) p.Kill();
            h.Until(() => h.Client.State != ConnectionState.Ready);
        }

        [Fact]
        public void AnAskIsAnsweredWithNumberKeysClicksCustomTextBackAndSkipAndTheAnswersReachTheSidecar()
        {
            using (PluginHarness h = new PluginHarness())
            {
                Open(h);
                h.Send("/ask_user {\"questions\":[{\"question\":\"先建什么？\",\"options\":[\"风力\",\"火电\"]},"
                    + "{\"question\":\"放在哪？\",\"options\":[\"赤道\",{\"label\":\"极地\",\"description\":\"冷\"}],\"multiSelect\":true},{\"question\":\"还要什么？\",\"options\":[\"蓄电池\"]}]}");
                Panel(h);
                Assert.False(h.Panel.Find("content-column/input").gameObject.activeInHierarchy);
                Assert.Equal("先建什么？ 1 / 3", Text(h, "question/text") + " " + Text(h, "question/count"));
                Assert.Equal("等待你的回答…", h.Status);

                // Key 2 picks 火电, and a single choice moves on by itself.
                h.Press(KeyCode.Alpha2);
                Assert.Equal("放在哪？ 2 / 3", Text(h, "question/text") + " " + Text(h, "question/count"));
                // With multiSelect on, option 1 and key 2 both stay selected. Key 3 and the typed
                // text add a custom answer, and Return moves on.
                Option(h, 1);
                h.Press(KeyCode.Alpha2);
                h.Press(KeyCode.Alpha3);
                Assert.True(InputField.Type("北极"));
                h.Press(KeyCode.Return);
                Assert.Equal("还要什么？", Text(h, "question/text"));

                // Back keeps what was chosen; Next returns; the last one is skipped.
                h.Click(Device + "btn-grop/return-button");
                Assert.Equal("放在哪？", Text(h, "question/text"));
                Assert.Equal("北极", h.Panel.Find(Device + "answer-grop/answer-input/input").GetComponent<InputField>().text);
                h.Click(Device + "btn-grop/agree-button");
                h.Click(Device + "btn-grop/skip-button");
                Assert.Equal("请确认你的回答", Text(h, "question/text"));
                // The summary lists every answer in order, joins several with "、" and marks the
                // skipped one.
                Assert.Equal("1. 先建什么？  →  火电\n2. 放在哪？  →  赤道、极地、北极\n3. 还要什么？  →  （跳过）", Text(h, "explain/scroll-view/viewport/content"));
                Assert.Equal("提交", Text(h, "btn-grop/agree-button/text"));

                h.Click(Device + "btn-grop/agree-button");
                Assert.False(Showing(h));
                Assert.True(h.Panel.Find("content-column/input").gameObject.activeInHierarchy);
                Reply(h, "answers：3 项");
                // The step's detail is itself a JSON string, so it is parsed again to reach the
                // answers.
                JsonValue answers = JsonValue.Parse(SidecarStep(h, "ask_user")["detail"].AsString())["answers"];
                Assert.Equal("{\"index\":0,\"question\":\"先建什么？\",\"answer\":\"火电\",\"optionIndex\":1,\"custom\":false,\"skipped\":false,\"answers\":[\"火电\"],\"optionIndexes\":[1]}", answers[0].ToJson());
                // The typed answer has option index -1. With more than one answer, custom is true
                // and the single optionIndex is -1.
                Assert.Equal("[\"赤道\",\"极地\",\"北极\"] [0,1,-1] True -1", answers[1]["answers"].ToJson() + " " + answers[1]["optionIndexes"].ToJson() + " " + answers[1]["custom"].AsBool() + " " + answers[1]["optionIndex"].AsInt());
                // A skipped question has a null answer.
                Assert.Equal("null True", answers[2]["answer"].ToJson() + " " + answers[2]["skipped"].AsBool());
            }
        }

        [Fact]
        public void ClosingTheWindowCancelsAnAskAndAnUnansweredAskTimesOutAtTheCallsDeadline()
        {
            using (PluginHarness h = new PluginHarness())
            {
                Open(h);
                h.Send("/ask_user {\"question\":\"继续吗？\",\"options\":[\"是\",\"否\"]}");
                Panel(h);
                // Closing the window while the ask is open cancels it, and the sidecar records the
                // cancellation as the step's summary.
                h.Click("panel-bg/btn-box/close-wnd-btn");
                Assert.False(h.WindowOpen);
                h.Until(() => SidecarStep(h, "ask_user") != null);
                Assert.Equal("玩家取消了提问", SidecarStep(h, "ask_user")["summary"].AsString());
                // Reopening the window shows the reply that reports the cancellation.
                h.Press(KeyCode.R);
                Reply(h, "没有完成：[cancelled] 玩家取消了提问");
                Assert.False(Showing(h));

                h.Send("/ask_user {\"question\":\"等多久？\",\"timeoutMs\":600}");
                Panel(h);
                Stopwatch shown = Stopwatch.StartNew();
                h.Until(() => !Showing(h));
                // The 600 ms deadline should close the panel. The range leaves slack for frame
                // timing in both directions.
                Assert.InRange(shown.ElapsedMilliseconds, 450, 3000);
                Reply(h, "没有完成：[timeout] 等待玩家回答超时");
            }
        }

        [Fact]
        public void AWriteWaitsForTheAgreeOrRejectPanelAndOnlyAnAgreedOneChangesTheSave()
        {
            using (PluginHarness h = new PluginHarness())
            {
                Open(h);
                h.Send(SetResearch);
                Panel(h);
                Assert.Equal("允许执行「设置研究」？", Text(h, "question/text"));
                // The explanation shows the tool name and its arguments.
                Assert.Equal("game_set_research {\"techId\":1101}", Text(h, "explain/scroll-view/viewport/content"));
                Assert.Equal("同意 拒绝", Text(h, "btn-grop/agree-button/text") + " " + Text(h, "btn-grop/reject-button/text"));
                // A confirmation can't be skipped, only agreed or rejected.
                Assert.False(h.Panel.Find(Device + "btn-grop/skip-button").gameObject.activeSelf);
                Assert.Equal("等待你的确认…", h.Status);
                h.Click(Device + "btn-grop/reject-button");
                Assert.False(Showing(h));
                Reply(h, "没有完成：[confirmation_denied] 玩家拒绝了这次操作");
                // The rejected write never reached the game, so research stays at 1002.
                Assert.Equal(1002, Research);

                h.Send(SetResearch);
                Panel(h);
                h.Click(Device + "btn-grop/agree-button");
                Reply(h, "研究目标已切换为 基础物流系统（#1101）");
                Assert.Equal(1101, Research);
            }
        }

        [Fact]
        public void ThePermissionLevelAndTheRiskDecideWhichWritesAreApprovedWithoutAsking()
        {
            using (PluginHarness h = new PluginHarness())
            {
                Open(h);
                const string marker = "/game_place_marker {\"latitude\":40,\"longitude\":-20}";
                // limited (the default) lets a risk-1 write through.
                h.Send(marker);
                Reply(h, "「放置标记」（game_place_marker");
                Assert.Contains("天苑四 II", h.Transcript);

                const string combo = "content-column/input/editor/tool-bar/permission-combo";
                h.Click(combo);
                h.Click(combo + "/Dropdown List ScrollBox/item-2");
                Assert.Equal("接管", h.Panel.Find(combo + "/text").GetComponent<Text>().text);
                // The wait lasts until the client's config reports the new level, before the next
                // write is sent.
                h.Until(() => h.Client.Config.PermissionLevel == "takeover");
                h.Send(SetResearch);
                Reply(h, "研究目标已切换为");
                Assert.Equal(1101, Research);

                h.Click(combo);
                h.Click(combo + "/Dropdown List ScrollBox/item-0");
                h.Until(() => h.Client.Config.PermissionLevel == "readonly");
                // At readonly, even the risk-1 marker asks first.
                h.Send(marker);
                Panel(h);
                Assert.Equal("允许执行「放置标记」？", Text(h, "question/text"));
                h.Click(Device + "btn-grop/reject-button");
                Reply(h, "[confirmation_denied]");
            }
        }

        [Fact]
        public void AnOpenConfirmationIsDeniedAfterSixtySecondsOnASaveSwitchAndOnDisconnect()
        {
            using (PluginHarness h = new PluginHarness())
            {
                Open(h);
                h.Send(SetResearch);
                Panel(h);
                ConfirmationService confirmation = Confirmation(h);
                // The confirmation's clock is moved 59 s ahead, which is still inside the 60 s
                // window, so the panel stays up.
                confirmation.Clock = () => Environment.TickCount64 + 59000;
                h.Frames(3);
                Assert.True(Showing(h));
                confirmation.Clock = () => Environment.TickCount64 + 61000;
                h.Until(() => !Showing(h));
                // The clock goes back to normal so later approvals in this test aren't judged
                // stale.
                confirmation.Clock = () => Environment.TickCount64;
                Reply(h, "没有完成：[confirmation_denied]");

                // Loading another save denies the open request of the one left.
                h.Send(SetResearch);
                Panel(h);
                // The old history is kept so the save being left can be checked after the switch.
                GameHistoryData left = GameMain.history;
                string other = Path.Combine(h.Root, "other-save.json");
                // A copy of the demo save with one number changed loads as a different save, and
                // gets its own new conversation.
                File.WriteAllText(other, File.ReadAllText(Path.Combine(Game.Demo.Dir, "demo-save.json")).Replace("1234567890123", "1234567890124"));
                GameLoader.LoadSave(other);
                h.Until(() => !Showing(h));
                Reply(h, "已为存档「演示存档」开启新对话。");
                // The sidecar records the pending write as a failed step.
                h.Until(() => SidecarStep(h, "game_set_research") != null && !SidecarStep(h, "game_set_research")["ok"].AsBool());
                Assert.Equal(1002, left.currentTech);

                h.Send(SetResearch);
                Panel(h);
                // Losing the sidecar closes the open confirmation and brings the input back
                // without applying the write.
                KillSidecar(h);
                h.Until(() => !Showing(h));
                Assert.True(h.Panel.Find("content-column/input").gameObject.activeInHierarchy);
                Assert.Equal(1002, Research);
            }
        }

        [Fact]
        public void AWriteCallWithoutAValidApprovalIsRefusedWithAConfirmationCode()
        {
            using (PluginHarness h = new PluginHarness())
            {
                Open(h);
                // Agreed, but the approval is stale (over 60 s) when the call arrives.
                h.Send(SetResearch);
                Panel(h);
                // The click goes through EventSystem directly, and the clock is shifted before any
                // frame handles the approved call.
                Assert.True(EventSystem.Click(h.Panel.Find(Device + "btn-grop/agree-button").gameObject));
                Confirmation(h).Clock = () => Environment.TickCount64 + 61000;
                Reply(h, "没有完成：[confirmation_expired] 写操作缺少有效的玩家确认令牌");
                Assert.Equal(1002, Research);

                // A call the sidecar never asked about.
                Action<string, JsonValue, string> received = (Action<string, JsonValue, string>)typeof(SidecarClient)
                    .GetField("Received", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(h.Client);
                string before = h.Transcript;
                received("tool_call", JsonValue.Parse("{\"callId\":\"call-raw\",\"name\":\"game_set_research\",\"args\":{\"techId\":1101},\"risk\":2}"), null);
                h.Frames(10);
                Assert.Equal(1002, Research);
                // The injected call changes neither the research nor the transcript.
                Assert.Equal(before, h.Transcript);
            }
        }

        [Fact]
        public void WhileTheWindowIsClosedTheAdvisorBannerAnnouncesConfirmsAsksAndRepliesUntilItOpens()
        {
            using (PluginHarness h = new PluginHarness())
            {
                UIAdvisorTip tip = UIRoot.instance.uiGame.advisorTip;
                // Tips start switched off. The finally block switches them back on for later
                // tests.
                UIAdvisorTip.showAdvisorTips = false;
                try
                {
                    Open(h);
                    Submit(h, SetResearch, true);
                    // The tips are forced on to play ours and back off once it plays.
                    h.Until(() => tip.active && !UIAdvisorTip.showAdvisorTips);
                    // Each kind of banner has its own tip ID: 991002 for a confirmation, 991003
                    // for an ask and 991001 for a reply.
                    Assert.Equal(991002, tip.playingTip.ID);
                    Assert.Equal(15f, tip.playingTip.MaxLength);
                    Assert.Contains("允许执行「设置研究」", tip.shownText);
                    h.Frames(5);
                    Assert.True(tip.active);
                    // Opening the window ends the banner and shows the waiting confirmation.
                    h.Press(KeyCode.R);
                    Assert.False(tip.active);
                    Assert.True(Showing(h));
                    Assert.Equal("允许执行「设置研究」？", Text(h, "question/text"));
                    h.Click(Device + "btn-grop/agree-button");
                    Reply(h, "研究目标已切换为");

                    Submit(h, "/ask_user {\"question\":\"先建什么？\",\"options\":[\"风力\",\"火电\"]}", true);
                    h.Until(() => tip.active && tip.playingTip.ID == 991003);
                    Assert.Contains("先建什么？", tip.shownText);
                    h.Press(KeyCode.R);
                    Assert.False(tip.active);
                    Assert.Equal("先建什么？", Text(h, "question/text"));
                    // The first agree leads to the answer summary page and the second one submits
                    // it. The window is then closed before a frame runs, so the reply arrives
                    // while it is closed.
                    Option(h, 2);
                    h.Click(Device + "btn-grop/agree-button");
                    Assert.True(EventSystem.Click(h.Panel.Find(Device + "btn-grop/agree-button").gameObject));
                    Assert.True(EventSystem.Click(h.Panel.Find("panel-bg/btn-box/close-wnd-btn").gameObject));
                    h.Until(() => tip.active && tip.playingTip.ID == 991001 && !UIAdvisorTip.showAdvisorTips);
                    Assert.Contains("answers：1 项", tip.shownText);
                    h.Press(KeyCode.R);
                    Assert.False(tip.active);
                    Assert.Contains("answers：1 项", h.Transcript);
                }
                finally { UIAdvisorTip.showAdvisorTips = true; }
            }
        }

        [Fact]
        public void DebugCommandsListTheCatalogAndRunAToolInTheDebugAreaOneAtATimeAndOnlyOnline()
        {
            // The harness takes config text that turns the debug console on.
            using (PluginHarness h = new PluginHarness("[General]\nDebugToolConsole = true\n"))
            {
                Open(h);
                h.Send("!tools");
                Assert.Contains("[调试] 工具目录（", h.Transcript);
                Assert.Contains("game_get_power — 电力", h.Transcript);
                // The command itself isn't echoed into the transcript.
                Assert.DoesNotContain("!tools", h.Transcript);

                // kb_search fetches the game's exports through several tool calls: still in flight.
                Submit(h, "!tool /kb_search {\"query\":\"铁\"}");
                // Sent while kb_search is still running, so it is refused and the first request
                // carries on.
                Submit(h, "!tool game_get_power");
                Shows(h, "[调试] 已有一个调试请求在跑，等它返回后再执行。");
                Reply(h, "[调试] kb_search · ");
                Assert.Contains("成功 · sidecar", h.Transcript);

                Submit(h, "/game_get_overview {}");
                // A normal turn is in progress, so the debug request is refused until it ends.
                Submit(h, "!tool game_get_power");
                Shows(h, "[调试] 当前正在回答，等本轮结束后再执行。");
                Reply(h, "paused：false");
                string streamed = h.Transcript;
                // The refusal shows up in the transcript alongside the streamed turn's result.
                Assert.True(streamed.Contains("「总览」（game_get_overview）的结果：") && streamed.Contains("[调试] 当前正在回答，等本轮结束后再执行。"), streamed);

                h.Send("!tool game_get_power {}");
                Reply(h, "[调试] game_get_power · ");
                string transcript = h.Transcript;
                Assert.Contains("成功 · 游戏侧", transcript);
                // A debug run shows the raw result data, and the tool-card line is absent.
                Assert.DoesNotContain("工具 · 电力状态", transcript);
                Assert.Contains("\"demandKw\": 4002", transcript);
                Assert.Contains("「电力」（game_get_power）的结果：需求 4 MW", transcript);

                h.Send("!tool no_such_tool");
                // An unknown tool fails with tool_not_found and sets the status to "调试失败".
                Wait(h, () => h.Transcript.Contains("错误：[tool_not_found] 没有这个工具：no_such_tool"), "the error");
                Assert.Equal("调试失败", h.Status);
                // Arguments that aren't a JSON object are rejected before anything is sent.
                h.Send("!tool game_get_power [1]");
                Assert.Contains("[调试] 参数必须是 JSON 对象：", h.Transcript);

                KillSidecar(h);
                h.Send("!tool game_get_power");
                // With the sidecar gone, the request is refused without being sent.
                Assert.Contains("[调试] 尚未连接到 sidecar，请求未发送。", h.Transcript);
            }
        }
    }
}
