using System.Collections.Generic;
using System.IO;
using System.Linq;
using DallaTor.Common.Json;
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
    }
}
