/*
 * Drives a ChatWindow created under UIRoot.CreateForHost, advancing frames with Tick and
 * Engine.Tick and finding widgets by hierarchy path under DallaTorCanvas/Panel. xUnit builds a new
 * instance per test, so each test gets a reset engine, fresh game statics and player, and a newly
 * created, opened window. The tests cover typing and submitting, the settings and game-menu
 * entries, streamed replies with thinking, tool cards, clearing, the level combos and the ask
 * panel. All of them sit in the ui collection, so no two tests touch the static state at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using DallaTor.Config;
using DallaTor.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace DallaTor.Tests.UI
{
    /// <summary>Tests that touch the static Unity and game state run one at a time.</summary>
    [CollectionDefinition("ui", DisableParallelization = true)]
    public sealed class UiCollection { }

    /// <summary>The chat window built from its view under the game's UI, as Plugin builds it.</summary>
    [Collection("ui")]
    public sealed class ChatWindowTests
    {
        private readonly UIRoot _root;
        private readonly ChatWindow _chat = new ChatWindow();

        public ChatWindowTests()
        {
            // Engine.Reset comes first so that nothing a previous test left behind survives into
            // this one.
            Engine.Reset();
            TestLog.Ensure();
            GameMain.isRunning = true;
            GameMain.isLoading = false;
            GameMain.mainPlayer = new Player();
            _root = UIRoot.CreateForHost();
            // Each instance gets its own temp config file. The false argument keeps ConfigFile
            // from saving on creation.
            string cfg = Path.Combine(Path.GetTempPath(), "dallator-ui-" + Guid.NewGuid().ToString("N") + ".cfg");
            _chat.Create(_root, null, new PluginConfig(new ConfigFile(cfg, false)));
            _chat.SetOpen(true);
            // One frame runs after opening, so every test starts after the window has ticked once.
            Frame();
        }

        private void Frame()
        {
            _chat.Tick();
            // One frame at 60 frames per second: the window's Tick runs before the engine
            // advances.
            Engine.Tick(1f / 60f);
        }

        private Transform Panel { get { return _root.overlayCanvas.transform.Find("DallaTorCanvas/Panel"); } }

        private Transform Content { get { return Panel.Find("content-column/output/scroll-view/viewport/content"); } }

        /// <summary>Messages on screen (the templates stay hidden).</summary>
        private List<Transform> Messages()
        {
            return Content.Cast<Transform>().Where(t => t.name.StartsWith("msg-") && t.gameObject.activeSelf).ToList();
        }

        /// <summary>
        /// A wrong path makes Find return null and the test fail with a NullReferenceException.
        /// </summary>
        private static string Text(Transform t, string path) { return t.Find(path).GetComponent<Text>().text; }

        private static void Click(Transform t) { Assert.True(EventSystem.Click(t.gameObject), t.name + " took no click"); }

        [Fact]
        public void WindowOpensFromItsViewTakesTypedTextAndClosesWithItsButton()
        {
            Assert.True(_chat.Created);
            Assert.True(_chat.IsOpen && Panel.gameObject.activeInHierarchy);
            string sent = null;
            _chat.Submitted += text => sent = text;

            _chat.FocusInput();
            // A frame must pass after FocusInput before InputFocused reports true.
            Frame();
            Assert.True(_chat.InputFocused);
            Assert.True(InputField.Type("造一条"));
            // Return is held for one frame and released on the next. Submitted then carries the
            // typed text.
            UnityEngine.Input.PressKey(KeyCode.Return);
            Frame();
            UnityEngine.Input.ReleaseKey(KeyCode.Return);
            Frame();
            Assert.Equal("造一条", sent);

            Click(Panel.Find("panel-bg/btn-box/close-wnd-btn"));
            Assert.False(_chat.IsOpen);
            Assert.False(Panel.gameObject.activeInHierarchy);
        }

        [Fact]
        public void SettingsButtonAndGameMenuEntryOpenTheOtherScreens()
        {
            // The settings button closes the chat and opens the game's option window on a fifth
            // tab, index 4, titled DallaTor, with the model pane shown first.
            Click(Panel.Find("panel-bg/btn-box/setting-wnd-btn"));
            UIOptionWindow options = _root.optionWindow;
            Assert.False(_chat.IsOpen);
            Assert.True(options.gameObject.activeSelf);
            Assert.Equal(5, options.tabButtons.Length);
            Assert.Equal(4, options.tabIndex);
            Assert.Equal("DallaTor", options.tabTexts[4].text);
            Transform page = options.tabTweeners[4].transform.Find("settings-page");
            Assert.True(page.gameObject.activeInHierarchy);
            Assert.True(page.Find("content/pane-model").gameObject.activeSelf);
            // Clicking the general nav entry swaps the visible pane: general is shown and model is
            // hidden.
            Click(page.Find("nav/nav-general"));
            Assert.True(page.Find("content/pane-general").gameObject.activeSelf);
            Assert.False(page.Find("content/pane-model").gameObject.activeSelf);

            bool opened = false;
            // Ensure adds the agent entry to the game menu with the given key and callback. The
            // entry must sit right after the screenshot button.
            Assert.True(AgentMenuButton.Ensure(KeyCode.R, () => opened = true));
            _root.uiGame.gameMenu._Open();
            Transform entry = _root.uiGame.gameMenu.transform.Find("button-agent");
            Assert.Equal(_root.uiGame.gameMenu.screenshotButton.transform.GetSiblingIndex() + 1, entry.GetSiblingIndex());
            Click(entry);
            Assert.True(opened);
        }

        [Fact]
        public void StreamedReplyEndsAsOneReplyWithItsThinking()
        {
            _chat.AppendUser("电力不够怎么办");
            // Thinking deltas append in order, so the summary later reads both pieces joined.
            _chat.AppendThinkingDelta("先看发电");
            _chat.AppendThinkingDelta("，再看耗电");
            Frame();
            _chat.EndThinking(false);
            _chat.BeginStream("助手");
            _chat.AppendStreamDelta("多建**风力**");
            Frame();
            _chat.AppendStreamDelta("涡轮机。");
            _chat.EndStream();
            _chat.EndThinking(true);
            _chat.FinishTurn();
            Frame();

            List<Transform> messages = Messages();
            // The thinking block and the streamed text end up in one reply, so the transcript
            // holds only the user message and that reply.
            Assert.Equal(2, messages.Count);
            Assert.Equal("电力不够怎么办", Text(messages[0], "bubble/text"));
            Transform reply = messages[1];
            Assert.Contains("风力", Text(reply, "body"));
            Assert.Contains("涡轮机。", Text(reply, "body"));
            Assert.Equal("思考", Text(reply, "loading/content/thinking-block/header/title"));
            Assert.Equal("先看发电，再看耗电", Text(reply, "loading/content/thinking-block/header/summary"));
            Assert.Equal("已完成", Text(reply, "loading/header/title"));
            Click(reply.Find("footer/copy"));
            // Copy takes the body without the ** markers: "多建**风力**" plus "涡轮机。" copies as
            // "多建风力涡轮机。".
            Assert.Equal("多建风力涡轮机。", GUIUtility.systemCopyBuffer);
            Assert.True(reply.Find("footer/withdraw").gameObject.activeSelf);
        }

        [Fact]
        public void ToolCardOpensAndFinishesWithItsResultAndImage()
        {
            _chat.AppendUser("看看这里");
            _chat.BeginToolCard("call-1", "截图", "{\"view\":\"topdown\"}");
            Frame();
            // The card sits in the tools list inside the reply's loading content. The reply is the
            // second message, after the user's.
            Transform card = Messages()[1].Find("loading/content/tools").Cast<Transform>().Single(t => t.name.StartsWith("tool-") && t.gameObject.activeSelf);
            Assert.Equal("工具 · 截图", Text(card, "header/title"));
            Assert.Equal("读取中…", Text(card, "header/summary"));
            Assert.False(card.Find("body").gameObject.activeSelf);

            // With false as the third argument, the summary becomes the given text and the body
            // opens showing the detail. Clicking the header folds the body again.
            _chat.FinishToolCard("call-1", "截图", false, "相机不可用", "no camera");
            Assert.Equal("相机不可用", Text(card, "header/summary"));
            Assert.True(card.Find("body").gameObject.activeSelf);
            Assert.Contains("no camera", Text(card, "body"));
            Click(card.Find("header"));
            Assert.False(card.Find("body").gameObject.activeSelf);

            Texture2D shot = new Texture2D(8, 4);
            // The PNG of an 8 by 4 texture becomes a sprite of the same 8 by 4 size on the card.
            _chat.AttachToolImage("call-1", shot.EncodeToPNG());
            Sprite sprite = card.Find("tool-image").GetComponent<Image>().sprite;
            Assert.Equal(8f, sprite.rect.width);
            Assert.Equal(4f, sprite.rect.height);
        }

        [Fact]
        public void ClearTranscriptEmptiesTheTranscript()
        {
            _chat.AppendSystem("已连接");
            _chat.AppendUser("你好");
            _chat.AppendLine("助手", "你好，工程师");
            _chat.BeginToolCard("call-2", "概览");
            Frame();
            Assert.False(_chat.TranscriptEmpty);

            // Clearing removes every kind of entry added above: system line, user message, reply
            // and tool card. New messages can still follow.
            _chat.ClearTranscript();
            Frame();
            Assert.True(_chat.TranscriptEmpty);
            Assert.Empty(Messages());
            _chat.AppendUser("再来");
            Frame();
            Assert.Single(Messages());
        }

        [Fact]
        public void LevelCombosRaiseTheirEventsOnlyForThePlayersChoice()
        {
            var thinking = new List<string>();
            var permission = new List<string>();
            _chat.ThinkingLevelChanged += thinking.Add;
            _chat.PermissionLevelChanged += permission.Add;
            UIComboBox thinkingCombo = Panel.Find("content-column/input/editor/tool-bar/thinking-combo").GetComponent<UIComboBox>();
            UIComboBox permissionCombo = Panel.Find("content-column/input/editor/tool-bar/permission-combo").GetComponent<UIComboBox>();
            Assert.Equal("高", thinkingCombo.text);

            // Clicking item 3 of the thinking combo raises max, and item 0 of the permission combo
            // raises readonly.
            thinkingCombo.OnItemButtonClick(3);
            permissionCombo.OnItemButtonClick(0);
            // The Apply calls only change what the combos show and raise nothing. An unknown level
            // such as bogus is ignored, so the thinking level stays low.
            _chat.ApplyThinkingLevel("low");
            _chat.ApplyPermissionLevel("takeover");
            _chat.ApplyThinkingLevel("bogus");
            // The first settings call raises limited once. The repeat matches the current level
            // and raises nothing, so the list reads readonly then limited.
            _chat.SetPermissionLevelFromSettings("limited");
            _chat.SetPermissionLevelFromSettings("limited");

            Assert.Equal(new[] { "max" }, thinking);
            Assert.Equal(new[] { "readonly", "limited" }, permission);
            Assert.Equal("低", thinkingCombo.text);
            Assert.Equal("受限", permissionCombo.text);
            Assert.Equal("low", _chat.ThinkingLevel);
        }

        [Fact]
        public void AskPanelShowsTheQuestionsAndReturnsTheAnswers()
        {
            var first = new AskQuestion { Prompt = "先建什么？" };
            first.Options.Add(new AskOption { Label = "风力" });
            first.Options.Add(new AskOption { Label = "火电" });
            var second = new AskQuestion { Prompt = "放在哪？", MultiSelect = true };
            second.Options.Add(new AskOption { Label = "赤道" });
            List<AskAnswer> answers = null;
            _chat.AskCompleted += a => answers = a;

            // ShowAsk hides the input area and shows the choose panel with the first question.
            // With two options, the third option row stays hidden.
            Assert.True(_chat.ShowAsk(new List<AskQuestion> { first, second }));
            Transform choose = Panel.Find("content-column/choose");
            Assert.True(choose.gameObject.activeSelf);
            Assert.False(Panel.Find("content-column/input").gameObject.activeSelf);
            Assert.Equal("先建什么？", Text(choose, "voting-device/question/text"));
            Assert.False(choose.Find("voting-device/answer-grop/answer-option-3").gameObject.activeSelf);

            // answer-option-2 is the second option, so this picks the second label, with
            // OptionIndex 1.
            Click(choose.Find("voting-device/answer-grop/answer-option-2/hit"));
            Click(choose.Find("voting-device/btn-grop/agree-button"));
            Assert.Equal("放在哪？", Text(choose, "voting-device/question/text"));
            Click(choose.Find("voting-device/answer-grop/answer-option-1/hit"));
            // In the multi-select question, the first option plus the typed text give two answers
            // and mark the answer Custom.
            Click(choose.Find("voting-device/answer-grop/answer-input/input"));
            Frame();
            Assert.True(InputField.Type("北极"));
            // After the last question, agree shows a summary of the chosen answers. A second agree
            // raises AskCompleted and brings the input area back.
            Click(choose.Find("voting-device/btn-grop/agree-button"));
            Assert.Contains("火电", Text(choose, "voting-device/explain/scroll-view/viewport/content"));
            Click(choose.Find("voting-device/btn-grop/agree-button"));

            Assert.NotNull(answers);
            Assert.Equal("火电", answers[0].Answer);
            Assert.Equal(1, answers[0].OptionIndex);
            Assert.Equal(new[] { "赤道", "北极" }, answers[1].Answers);
            Assert.True(answers[1].Custom);
            Assert.False(choose.gameObject.activeSelf);
            Assert.True(Panel.Find("content-column/input").gameObject.activeSelf);
        }
    }
}
