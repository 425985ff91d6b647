using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DallaTor.Common.Json;
using DallaTor.Common.Transport;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace DallaTor.Tests.Host
{
    /// <summary>Conversations in the chat index, history and the save binding (JOBS.md B2 11-14, B3 19-25).</summary>
    [Collection("plugin")]
    public sealed class ConversationTests
    {
        private const string Index = "chat-index/chat-index-scroll/viewport/content";

        private static PluginHarness Open()
        {
            PluginHarness h = new PluginHarness();
            h.Press(KeyCode.R);
            Assert.True(h.WindowOpen);
            // The save is bound once its conversation shows in the index.
            h.Until(() => Groups(h).Count == 1);
            return h;
        }

        /// <summary>Sends the text and waits for the stand-in's plain reply to it.</summary>
        private static void Ask(PluginHarness h, string text)
        {
            h.Send(text);
            h.Until(() => h.Transcript.Contains("「" + text + "」") && h.Status == "就绪");
        }

        /// <summary>The conversation groups of the index, top to bottom.</summary>
        private static List<Transform> Groups(PluginHarness h)
        {
            List<Transform> groups = new List<Transform>();
            foreach (Transform t in h.Panel.Find(Index))
                if (t.gameObject.activeSelf && t.name.StartsWith("conversation-") && t.name != "conversation-group-template") groups.Add(t);
            return groups;
        }

        private static string Title(Transform group) { return group.Find("header/title-mask/title").GetComponent<Text>().text; }

        private static string Titles(PluginHarness h) { return string.Join("|", Groups(h).Select(Title)); }

        private static Transform Group(PluginHarness h, string title) { return Groups(h).Single(g => Title(g) == title); }

        /// <summary>The stand-in sidecar's book of the demo save (saves/&lt;key&gt;.json in its data dir).</summary>
        private static JsonValue Book(PluginHarness h)
        {
            string path = Directory.GetFiles(Path.Combine(h.Root, "data", "saves"), "*.json").Single(f => Path.GetFileName(f) != "_.json");
            return JsonValue.Parse(File.ReadAllText(path));
        }

        [Fact]
        public void NewConversationStartsAnEmptyOneAtTheTopOfTheIndex()
        {
            using (PluginHarness h = Open())
            {
                Ask(h, "first");
                h.Click("chat-index/chat-index-topbar/new-conversation");
                h.Until(() => h.Transcript.Contains("已新建会话。"));
                Assert.DoesNotContain("first", h.Transcript);
                Assert.Equal("新对话|first", Titles(h));
                Assert.Equal(2, Book(h)["conversations"].Count);
            }
        }

        [Fact]
        public void ClickingAHeaderSwitchesAndARecordRowAlsoScrollsToItsQuestion()
        {
            using (PluginHarness h = Open())
            {
                Ask(h, "alpha");
                h.Click("chat-index/chat-index-topbar/new-conversation");
                h.Until(() => h.Transcript.Contains("已新建会话。"));
                foreach (string q in new[] { "b1", "b2", "b3" }) Ask(h, q);
                h.Click(Group(h, "alpha").Find("header").gameObject);
                h.Until(() => h.Transcript.Contains("「alpha」"));
                Assert.DoesNotContain("b1", h.Transcript);
                JsonValue book = Book(h);
                Assert.Equal("alpha", book["conversations"].Items.Single(c => c["id"].AsString() == book["activeConversationId"].AsString())["title"].AsString());
                // Back and forth once more, so the index holds b1's records as the sidecar keeps them.
                h.Click(Group(h, "b1").Find("header").gameObject);
                h.Until(() => h.Transcript.Contains("「b3」"));
                h.Click(Group(h, "alpha").Find("header").gameObject);
                h.Until(() => h.Transcript.Contains("「alpha」"));

                ScrollRect scroll = h.Panel.Find("content-column/output/scroll-view").GetComponent<ScrollRect>();
                Transform oldest = Group(h, "b1").Find("records/record-3");
                Assert.Equal("b1", oldest.Find("link/label").GetComponent<Text>().text);
                h.Click(oldest.gameObject);
                h.Until(() => h.Transcript.Contains("「b3」"));
                h.Frames(3);
                Assert.DoesNotContain("「alpha」", h.Transcript);
                Color accent = Group(h, "b1").Find("header/title-mask/title").GetComponent<Text>().color;
                Assert.Equal(accent, Group(h, "b1").Find("records/record-3/link/label").GetComponent<Text>().color);
                Assert.Equal(Color.white, Group(h, "b1").Find("records/record-1/link/label").GetComponent<Text>().color);
                Assert.Equal(1f, scroll.verticalNormalizedPosition);
            }
        }

        [Fact]
        public void TheTitleFieldRenamesTheConversation()
        {
            using (PluginHarness h = Open())
            {
                Ask(h, "hello");
                h.Click("content-column/title/name-input");
                h.Frames(2);
                Assert.True(InputField.Type("Power plan\n"));
                h.Until(() => Title(Groups(h)[0]) == "Power plan");
                h.Until(() => Book(h)["conversations"][0]["title"].AsString() == "Power plan");
            }
        }

        [Fact]
        public void APinnedConversationMovesToTheTop()
        {
            using (PluginHarness h = Open())
            {
                Ask(h, "older");
                h.Click("chat-index/chat-index-topbar/new-conversation");
                h.Until(() => h.Transcript.Contains("已新建会话。"));
                Ask(h, "newer");
                Assert.Equal("newer|older", Titles(h));
                Transform header = Group(h, "older").Find("header");
                EventSystem.Hover(header.gameObject, true);
                h.Click(header.Find("pin").gameObject);
                Assert.Equal("older|newer", Titles(h));
                h.Until(() => Book(h)["conversations"].Items.Any(c => c["title"].AsString() == "older" && c["pinned"].AsBool()));
                h.Frames(5);
                Assert.Equal("older|newer", Titles(h));
            }
        }

        [Fact]
        public void TheHeaderDeleteIconDeletesAConversation()
        {
            using (PluginHarness h = Open())
            {
                Ask(h, "keep");
                h.Click("chat-index/chat-index-topbar/new-conversation");
                h.Until(() => h.Transcript.Contains("已新建会话。"));
                Ask(h, "drop");
                Transform header = Group(h, "drop").Find("header");
                EventSystem.Hover(header.gameObject, true);
                h.Click(header.Find("delete").gameObject);
                h.Until(() => h.Transcript.Contains("已删除会话。"));
                Assert.Equal("keep", Titles(h));
                Assert.Contains("「keep」", h.Transcript);
                Assert.Single(Book(h)["conversations"].Items);
            }
        }

        [Fact]
        public void RenameAndPinAreRevertedWhenTheSidecarRefuses()
        {
            using (PluginHarness h = Open())
            {
                Ask(h, "gone");
                JsonValue book = Book(h);
                string id = book["activeConversationId"].AsString();
                // A second link removes the conversation behind the window's back.
                using (SidecarClient other = new SidecarClient(h.Client.Options))
                {
                    other.Start();
                    h.Until(() => other.State == ConnectionState.Ready);
                    other.SendConversationDelete(id, book["saveKey"].AsString());
                    h.Until(() => !Book(h)["conversations"].Items.Any(c => c["id"].AsString() == id));
                }
                InputField title = h.Panel.Find("content-column/title/name-input").GetComponent<InputField>();
                h.Click(title.gameObject);
                h.Frames(2);
                Assert.True(InputField.Type("Renamed\n"));
                h.Until(() => h.Transcript.Contains("会话操作失败：conversation_not_found"));
                Assert.Equal("gone", title.text);
                Assert.Equal("gone", Title(Groups(h)[0]));

                Transform header = Groups(h)[0].Find("header");
                EventSystem.Hover(header.gameObject, true);
                h.Click(header.Find("pin").gameObject);
                // The index is rebuilt at once with the conversation pinned (its pin shows without hover).
                Func<bool> pinned = () => Groups(h)[0].Find("header/pin").gameObject.activeSelf;
                Assert.True(pinned());
                h.Until(() => !pinned());
                header = Groups(h)[0].Find("header");
                Assert.True(header.Find("time").gameObject.activeSelf);
            }
        }

        [Fact]
        public void RecordListsGrowFiveAtATimeAndTheActiveHeaderFoldsThem()
        {
            using (PluginHarness h = Open())
            {
                for (int i = 1; i <= 11; i++) Ask(h, "q" + i);
                Transform records = Groups(h)[0].Find("records");
                Func<string> rows = () => string.Join(",", records.Cast<Transform>().Where(t => t.gameObject.activeSelf && t.name.StartsWith("record-")).Select(t => t.Find("link/label").GetComponent<Text>().text));
                Assert.Equal("q11,q10,q9,q8,q7", rows());
                Assert.Equal("展开其余 6 条记录", records.Find("expand-more/label").GetComponent<Text>().text);
                h.Click(records.Find("expand-more").gameObject);
                Assert.Equal("q11,q10,q9,q8,q7,q6,q5,q4,q3,q2", rows());
                h.Click(records.Find("expand-more").gameObject);
                Assert.Equal(11, rows().Split(',').Length);
                h.Frames();
                Assert.Null(records.Find("expand-more"));
                h.Click(Groups(h)[0].Find("header").gameObject);
                Assert.False(records.gameObject.activeSelf);
                h.Click(Groups(h)[0].Find("header").gameObject);
                Assert.True(records.gameObject.activeSelf);
            }
        }

        [Fact]
        public void BadgesShowRunningAttentionAndABackgroundReplyAndTheTimeSinceTheLastReply()
        {
            using (PluginHarness h = Open())
            {
                string calm = Groups(h)[0].name;
                Func<string, Transform> header = name => h.Panel.Find(Index + "/" + name + "/header");
                Func<string, string> badge = name => string.Join(",", header(name).Find("status").Cast<Transform>().Where(t => t.gameObject.activeSelf).Select(t => t.name));
                h.Send("calm " + new string('.', 300));
                h.Until(() => badge(calm) == "loading");
                h.Until(() => h.Transcript.Contains("收到你的消息") && badge(calm) == "chevron");

                h.Click("chat-index/chat-index-topbar/new-conversation");
                h.Until(() => h.Transcript.Contains("已新建会话。"));
                string busy = Groups(h)[0].name;
                h.Send("game_set_research {\"techId\":1002}");
                h.Until(() => badge(busy) == "warning");

                // Five minutes of game time pass; switching away cancels the confirmation, so the
                // turn ends in the background.
                GameMain.gameTick += 5 * 60 * 60;
                h.Click(header(calm).gameObject);
                h.Until(() => badge(busy) == "new");
                Assert.Equal("5分钟", header(calm).Find("time/num").GetComponent<Text>().text);
                h.Click(header(busy).gameObject);
                h.Until(() => badge(busy) == "chevron" && h.Transcript.Contains("玩家拒绝了这次操作"));
            }
        }
    }
}
