/*
 * Drives the chat window as a player would, through PluginHarness key presses, clicks on paths
 * under the panel and typed text, then checks what is visible. Replies come from the sidecar on
 * socket threads between frames, so the tests wait with Until on transcript text and the status
 * line, never on a fixed frame count. The helpers find the input component, test whether a path is
 * active in the hierarchy, take the last message item and unfold its steps. Messages carrying
 * pace=… are used where a turn must still be running when the test acts.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using DallaTor.Common.Json;
using DallaTor.Common.Transport;
using DallaTor.Tests.Sidecar;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace DallaTor.Tests.Host
{
    /// <summary>The chat window, its input and entry points, messages, the slash menu, stop, steering, copy and reconnect, driven as the player would.</summary>
    [Collection("plugin")]
    public sealed class WindowChatTests
    {
        /// <summary>
        /// The InputField component sits on the input child of this path, which Input reads; clicks
        /// target the path itself.
        /// </summary>
        private const string InputPath = "content-column/input/editor/scroll-view/viewport/content/InputField";
        private const string ToolBar = "content-column/input/editor/tool-bar/";
        private const string Menu = "content-column/input/tool-menu";

        private static InputField Input(PluginHarness h) { return h.Panel.Find(InputPath + "/input").GetComponent<InputField>(); }

        /// <summary>
        /// A path that does not exist counts as not shown.
        /// </summary>
        private static bool Shown(PluginHarness h, string path) { Transform t = h.Panel.Find(path); return t != null && t.gameObject.activeInHierarchy; }

        /// <summary>The last message item of the transcript (a reply once one has come).</summary>
        private static Transform LastItem(PluginHarness h)
        {
            Transform content = h.Panel.Find("content-column/output/scroll-view/viewport/content");
            // Takes the last active child named msg-…, skipping inactive children; Last throws
            // when there is none.
            return Enumerable.Range(0, content.childCount).Select(content.GetChild).Last(c => c.gameObject.activeSelf && c.name.StartsWith("msg-"));
        }

        /// <summary>Unfolds the last reply's steps (thinking blocks, tool cards) and gives their texts.</summary>
        private static string Steps(PluginHarness h)
        {
            Transform reply = LastItem(h);
            // The header is clicked only while the content is folded, since clicking again would
            // fold it back.
            if (!reply.Find("loading/content").gameObject.activeSelf) h.Click(reply.Find("loading/header").gameObject);
            return PluginHarness.Texts(reply.Find("loading/content"));
        }

        private static void Focus(PluginHarness h)
        {
            // Click plus two frames gives the field focus before typing or key presses.
            h.Click(InputPath);
            h.Frames(2);
        }

        [Fact]
        public void TheHotkeyTogglesTheWindowButNotWhileTypingOrOutsideAGame()
        {
            using (PluginHarness h = new PluginHarness())
            {
                Assert.False(h.WindowOpen);
                h.Press(KeyCode.R);
                Assert.True(h.WindowOpen);
                // An open window sets VFInput.inputing, and closing it clears the flag again.
                Assert.True(VFInput.inputing);
                Focus(h);
                // R pressed while the input has focus does not close the window.
                h.Press(KeyCode.R);
                Assert.True(h.WindowOpen);
                // Esc first takes focus from the input, so the next R closes the window.
                h.Press(KeyCode.Escape);
                Assert.False(Input(h).isFocused);
                h.Press(KeyCode.R);
                Assert.False(h.WindowOpen);
                Assert.False(VFInput.inputing);
                // With no game running R does nothing; once the game runs again R opens the
                // window.
                GameMain.isRunning = false;
                h.Press(KeyCode.R);
                Assert.False(h.WindowOpen);
                GameMain.isRunning = true;
                h.Press(KeyCode.R);
                Assert.True(h.WindowOpen);
            }
        }

        [Fact]
        public void EscLeavesTheInputThenClosesAndLeavingTheGameOrTheCloseButtonCloses()
        {
            using (PluginHarness h = new PluginHarness())
            {
                h.Press(KeyCode.R);
                Focus(h);
                Assert.True(Input(h).isFocused);
                h.Press(KeyCode.Escape);
                Assert.True(h.WindowOpen);
                Assert.False(Input(h).isFocused);
                h.Press(KeyCode.Escape);
                Assert.False(h.WindowOpen);
                h.Press(KeyCode.R);
                // The close button closes the window; reopening it and then opening the main menu
                // closes it within two frames.
                h.Click("panel-bg/btn-box/close-wnd-btn");
                Assert.False(h.WindowOpen);
                h.Press(KeyCode.R);
                UIRoot.instance.uiMainMenu._Open();
                h.Frames(2);
                Assert.False(h.WindowOpen);
            }
        }

        [Fact]
        public void TheGameMenuButtonAboveScreenshotOpensTheWindow()
        {
            using (PluginHarness h = new PluginHarness())
            {
                UIGameMenu menu = UIRoot.instance.uiGame.gameMenu;
                // Esc opens the game menu, where button-agent sits right after the screenshot
                // button among its siblings and above it on screen, with a greater anchored y.
                h.Press(KeyCode.Escape);
                Assert.True(menu.active);
                Transform button = menu.transform.Find("button-agent");
                Assert.NotNull(button);
                Assert.Equal(menu.screenshotButton.transform.GetSiblingIndex() + 1, button.GetSiblingIndex());
                Assert.True(((RectTransform)button).anchoredPosition.y > ((RectTransform)menu.screenshotButton.transform).anchoredPosition.y);
                h.Click(button.gameObject);
                h.Frames(2);
                Assert.True(h.WindowOpen);
            }
        }

        [Fact]
        public void AMessageGetsItsThinkingBlockToolCardAndStreamedReply()
        {
            using (PluginHarness h = new PluginHarness())
            {
                h.Press(KeyCode.R);
                h.Send("how is the power? game_get_power pace=100");
                // Waiting only for the tool result line lets the status be checked mid-turn, while
                // it still reads 思考中… and the streamed fields have not come.
                h.Until(() => h.Transcript.Contains("的结果："));
                Assert.Equal("思考中…", h.Status);
                Assert.DoesNotContain("accumulatorKw", h.Transcript);
                h.Until(() => h.Status == "就绪");
                Assert.Contains("「电力」（game_get_power）的结果：需求 4 MW", h.Transcript);
                Assert.Contains("accumulatorKw：-1326", h.Transcript);
                // The steps are folded once the reply is done; Steps unfolds them to read the
                // thinking block and the tool card.
                Assert.False(LastItem(h).Find("loading/content").gameObject.activeSelf);
                string steps = Steps(h);
                Assert.Contains("思考\n规则：调用 game_get_power，参数 {}。", steps);
                Assert.Contains("工具 · 电力状态\n需求 4 MW · 满足 97%", steps);
            }
        }

        [Fact]
        public void WithoutAKeyAMessageIsNotSentAndTheStatusAsksForSetup()
        {
            using (PluginHarness h = new PluginHarness(configureKey: false))
            {
                h.Press(KeyCode.R);
                h.Send("hello");
                // Twenty frames give the plugin time to react; the message must not appear and the
                // status asks for setup.
                h.Frames(20);
                Assert.Equal("待配置", h.Status);
                Assert.Contains("尚未配置 AI。", h.Transcript);
                Assert.DoesNotContain("hello", h.Transcript);
            }
        }

        [Fact]
        public void CtrlEnterInsertsANewlineAndEnterSends()
        {
            using (PluginHarness h = new PluginHarness())
            {
                h.Press(KeyCode.R);
                Focus(h);
                Assert.True(InputField.Type("first line"));
                // Ctrl+Enter adds a newline to the input instead of sending.
                h.Press(KeyCode.LeftControl, KeyCode.Return);
                Assert.Equal("first line\n", Input(h).text);
                Assert.True(InputField.Type("second"));
                h.Press(KeyCode.Return);
                h.Until(() => h.Transcript.Contains("收到你的消息") && h.Status == "就绪");
                Assert.Contains("first line\nsecond\n", h.Transcript);
                // 17 is the length of "first line\nsecond": 10 + 1 + 6.
                Assert.Contains("收到你的消息（17 字）", h.Transcript);
            }
        }

        [Fact]
        public void TheSlashMenuFiltersNavigatesAndForcesTheChosenTool()
        {
            using (PluginHarness h = new PluginHarness())
            {
                h.Press(KeyCode.R);
                Focus(h);
                // Typing / opens the tool menu.
                Assert.True(InputField.Type("/"));
                h.Frames();
                Assert.True(Shown(h, Menu));
                // The first Esc leaves the input, the second closes the menu (and only the menu).
                h.Press(KeyCode.Escape);
                Assert.False(Input(h).isFocused);
                Assert.True(Shown(h, Menu));
                h.Press(KeyCode.Escape);
                Assert.False(Shown(h, Menu));
                // Closing the menu with Esc also clears the / from the input and leaves the window
                // open.
                Assert.Equal("", Input(h).text);
                Assert.True(h.WindowOpen);
                // The tool button reopens the menu and puts / back in the input.
                h.Click(ToolBar + "icons/tool-btn");
                Assert.True(Shown(h, Menu));
                Assert.Equal("/", Input(h).text);
                // Typing planet filters the rows: both planet tools stay and game_get_power drops
                // out.
                Assert.True(InputField.Type("planet"));
                h.Frames();
                // GetComponentsInChildren(false) returns active rows in hierarchy order, so
                // rows[1] is the second row shown.
                string[] rows = h.Panel.Find(Menu + "/scroll-view/viewport/content").GetComponentsInChildren<Transform>(false)
                    .Where(t => t.name == "tool-row").Select(t => t.Find("command").GetComponent<Text>().text).ToArray();
                Assert.Contains("/game_get_planet", rows);
                Assert.Contains("/game_get_planets", rows);
                Assert.DoesNotContain("/game_get_power", rows);
                // Down, down, up moves the selection from the first row to rows[1]; Enter puts
                // that command and a space in the input and closes the menu.
                h.Press(KeyCode.DownArrow);
                h.Press(KeyCode.DownArrow);
                h.Press(KeyCode.UpArrow);
                h.Press(KeyCode.Return);
                Assert.False(Shown(h, Menu));
                Assert.Equal(rows[1] + " ", Input(h).text);
                Assert.True(InputField.Type("please"));
                h.Press(KeyCode.Return);
                h.Until(() => h.Status == "就绪" && h.Transcript.Contains("的结果："));
                // The sidecar reports the chosen tool as requiredTool, and the input's shown text
                // is empty after sending.
                Assert.Contains("规则：调用 " + rows[1].Substring(1) + "（requiredTool 指定）", Steps(h));
                Assert.Equal("", Input(h).textComponent.text);
            }
        }

        [Fact]
        public void StopAbortsTheRunningTurnAndTheReplyIsMarkedStopped()
        {
            using (PluginHarness h = new PluginHarness())
            {
                h.Press(KeyCode.R);
                // The send button shows while idle; during a turn the break button replaces it.
                Assert.True(Shown(h, ToolBar + "send-button"));
                h.Send("tell me a long story pace=300");
                h.Until(() => h.Transcript.Contains("收到你的消息"));
                Assert.True(Shown(h, ToolBar + "break-button"));
                Assert.False(Shown(h, ToolBar + "send-button"));
                // Stop ends the turn: the status returns to idle, the reply is marked 已停止, and its
                // later text never arrives.
                h.Click(ToolBar + "break-button");
                h.Until(() => h.Status == "就绪");
                Assert.Contains("已停止", h.Transcript);
                Assert.DoesNotContain("即可调用该工具", h.Transcript);
                Assert.True(Shown(h, ToolBar + "send-button"));
            }
        }

        [Fact]
        public void TextSentDuringATurnSteersIt()
        {
            using (PluginHarness h = new PluginHarness())
            {
                h.Press(KeyCode.R);
                h.Send("tell me a long story pace=300");
                h.Until(() => h.Transcript.Contains("收到你的消息"));
                // Text sent while the turn runs steers it: the reply confirms the text was folded
                // into this turn instead of starting a new one.
                h.Send("make it short");
                h.Until(() => h.Status == "就绪");
                Assert.Contains("收到插话「make it short」，已并入本轮回答。", h.Transcript);
            }
        }

        [Fact]
        public void TheReplyCopyButtonPutsTheReplyOnTheClipboard()
        {
            using (PluginHarness h = new PluginHarness())
            {
                h.Press(KeyCode.R);
                h.Send("copy me");
                h.Until(() => h.Status == "就绪" && h.Transcript.Contains("收到你的消息"));
                // Clearing the clipboard first makes sure its text comes from the copy button.
                GUIUtility.systemCopyBuffer = "";
                h.Click(LastItem(h).Find("footer/copy").gameObject);
                Assert.StartsWith("收到你的消息（7 字）：「copy me」。", GUIUtility.systemCopyBuffer);
            }
        }

        [Fact]
        public void WhenTheSidecarDiesTheStatusShowsReconnectingAndItReconnects()
        {
            using (PluginHarness h = new PluginHarness())
            {
                h.Press(KeyCode.R);
                string dataDir = Path.Combine(h.Root, "data");
                // runtime.json in the data dir gives the running sidecar's pid, port and token.
                JsonValue runtime = JsonValue.Parse(File.ReadAllText(Path.Combine(dataDir, "runtime.json")));
                using (Process first = Process.GetProcessById(runtime["pid"].AsInt()))
                {
                    // Killing the process tree drops the client's link, so the status turns to
                    // 重连中….
                    first.Kill(true);
                    first.WaitForExit();
                }
                h.Until(() => h.Status != null && h.Status.StartsWith("重连中"));
                // A second sidecar is started by hand with the same data dir, port and token so
                // the client's retries can reach it; the .exe name is used where that file exists.
                string exe = Path.Combine(SidecarHarness.StandInDir, "dallator-sidecar");
                ProcessStartInfo psi = new ProcessStartInfo(File.Exists(exe + ".exe") ? exe + ".exe" : exe) { UseShellExecute = false, RedirectStandardOutput = true };
                foreach (string a in new[] { "--data-dir", dataDir, "--port", runtime["port"].AsInt().ToString(), "--token", runtime["token"].AsString() }) psi.ArgumentList.Add(a);
                using (Process second = Process.Start(psi))
                {
                    try
                    {
                        // Reconnection gets 15 seconds instead of the default 10, and the finally
                        // block kills the second process even when a wait fails.
                        h.Until(() => h.Client.State == ConnectionState.Ready && h.Status == "就绪", 15000);
                        h.Send("still there?");
                        h.Until(() => h.Transcript.Contains("「still there?」"));
                    }
                    finally { second.Kill(true); }
                }
            }
        }
    }
}
