/*
 * Drives the running plugin through PluginHarness to check the conversation index, each
 * conversation's history and the binding of conversations to a save. Each test opens the window
 * with R, asks questions whose replies echo the question inside 「」 quotes, then compares three
 * views of the same state: the index groups under the panel, the visible transcript, and the
 * save's JSON book that the sidecar writes under the harness data directory. The waits use Until,
 * not fixed frame counts, because replies and book writes come from the sidecar process while
 * frames run. Being in the "plugin" collection keeps these tests from running in parallel with
 * others that share the static game and Unity state.
 */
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
    /// <summary>Conversations in the chat index, history and the save binding.</summary>
    [Collection("plugin")]
    public sealed class ConversationTests
    {
        /// <summary>
        /// Path under the panel of the index content; each active child named conversation-… is one
        /// group, and the group template sits among them.
        /// </summary>
        private const string Index = "chat-index/chat-index-scroll/viewport/content";

        /// <summary>
        /// Every test here starts from an open window, so the assert fails early when the hotkey
        /// does not open it, instead of timing out on a later wait.
        /// </summary>
        private static PluginHarness Open()
        {
            PluginHarness h = new PluginHarness();
            h.Press(KeyCode.R);
            Assert.True(h.WindowOpen);
            return h;
        }

        /// <summary>Sends the text and waits for the stand-in's plain reply to it.</summary>
        private static void Ask(PluginHarness h, string text)
        {
            h.Send(text);
            // Waiting for both the echoed question and the idle status keeps the next Send from
            // landing while a turn still runs; Until fails the test after its 10 second default.
            h.Until(() => h.Transcript.Contains("「" + text + "」") && h.Status == "就绪");
        }

        private static void NewConversation(PluginHarness h)
        {
            h.Click("chat-index/chat-index-topbar/new-conversation");
            // Waiting for the notice makes sure the window has switched before the next question,
            // so that question goes to the new conversation.
            h.Until(() => h.Transcript.Contains("已新建会话。"));
        }

        /// <summary>The conversation groups of the index, top to bottom.</summary>
        private static List<Transform> Groups(PluginHarness h)
        {
            // Takes only active children named conversation-… other than the template, in sibling
            // order, so index 0 is the top group.
            List<Transform> groups = new List<Transform>();
            foreach (Transform t in h.Panel.Find(Index))
                if (t.gameObject.activeSelf && t.name.StartsWith("conversation-") && t.name != "conversation-group-template") groups.Add(t);
            return groups;
        }

        private static string Title(Transform group) { return group.Find("header/title-mask/title").GetComponent<Text>().text; }

        /// <summary>
        /// Joins the titles top to bottom with |, e.g. "newer|older", so one Equal checks both
        /// which groups exist and their order.
        /// </summary>
        private static string Titles(PluginHarness h) { return string.Join("|", Groups(h).Select(Title)); }

        /// <summary>
        /// Single throws when no group or more than one group has that title, so callers use it
        /// only where titles differ.
        /// </summary>
        private static Transform Group(PluginHarness h, string title) { return Groups(h).Single(g => Title(g) == title); }

        /// <summary>The stand-in sidecar's book of a save (saves/&lt;key&gt;.json in its data dir).</summary>
        private static JsonValue Book(PluginHarness h, string saveName = "演示存档")
        {
            // Parses every book file in data/saves and keeps the one whose saveName matches, so
            // the file name itself is never needed; Single fails the test when none or several
            // match.
            return Directory.GetFiles(Path.Combine(h.Root, "data", "saves"), "*.json").Select(f => JsonValue.Parse(File.ReadAllText(f)))
                .Single(b => b["saveName"].AsString() == saveName);
        }

        /// <summary>The active conversation's messages as the sidecar keeps them: "role:text" lines.</summary>
        private static string History(PluginHarness h)
        {
            JsonValue book = Book(h);
            // Picks the conversation whose id equals the book's activeConversationId; the other
            // conversations in the book are ignored.
            JsonValue conv = book["conversations"].Items.Single(c => c["id"].AsString() == book["activeConversationId"].AsString());
            // Each message becomes role:text, keeping only the first line of the text; a message
            // whose kind is a string is written as role:compaction instead, so a compaction entry
            // reads assistant:compaction.
            return string.Join("\n", conv["history"].Items.Select(m => m["role"].AsString() + ":" + (m["kind"].IsString ? "compaction" : m["text"].AsString().Split('\n')[0])));
        }

        /// <summary>The reply footer buttons of that name (return, withdraw) that are shown, oldest first.</summary>
        private static List<GameObject> Shown(PluginHarness h, string name)
        {
            List<GameObject> shown = new List<GameObject>();
            foreach (Transform item in h.Panel.Find("content-column/output/scroll-view/viewport/content"))
            {
                Transform b = item.Find("footer/" + name);
                // Only buttons active in the hierarchy count, so hidden footers and items with no
                // such button are skipped; order follows the transcript.
                if (b != null && b.gameObject.activeInHierarchy) shown.Add(b.gameObject);
            }
            return shown;
        }

        /// <summary>
        /// Splitting on the part yields one piece more than there are matches, e.g. "「a」x「a」"
        /// splits into "", "x", "" and gives 2.
        /// </summary>
        private static int Count(string text, string part) { return text.Split(part).Length - 1; }

        /// <summary>The texts under the root that show once the window is open (the window itself may be closed).</summary>
        private static string Hidden(Transform root)
        {
            // GetComponentsInChildren(true) includes inactive objects, and the walk up checks only
            // activeSelf between each text and the root, so a closed window above the root does
            // not hide the texts that would show once it opens; the root's own state is never
            // checked.
            return string.Join("\n", root.GetComponentsInChildren<Text>(true).Where(t =>
            {
                for (Transform p = t.transform; p != root; p = p.parent) if (!p.gameObject.activeSelf) return false;
                return t.enabled;
            }).Select(t => t.text));
        }

        /// <summary>
        /// One question, then the new-conversation button: the transcript is cleared, a group
        /// titled 新对话 sits above the first one, and the book holds two conversations.
        /// </summary>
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
                NewConversation(h);
                // Three questions in the second conversation give its group three record rows; the
                // group is titled by its first question, b1.
                foreach (string q in new[] { "b1", "b2", "b3" }) Ask(h, q);
                // Clicking a header switches the active conversation: alpha's reply shows, nothing
                // of b1 does, and the book's active history starts with alpha's question.
                h.Click(Group(h, "alpha").Find("header").gameObject);
                h.Until(() => h.Transcript.Contains("「alpha」"));
                Assert.DoesNotContain("b1", h.Transcript);
                Assert.StartsWith("user:alpha\n", History(h));
                // Back and forth once more, so the index holds b1's records as the sidecar keeps them.
                h.Click(Group(h, "b1").Find("header").gameObject);
                h.Until(() => h.Transcript.Contains("「b3」"));
                h.Click(Group(h, "alpha").Find("header").gameObject);
                h.Until(() => h.Transcript.Contains("「alpha」"));

                ScrollRect scroll = h.Panel.Find("content-column/output/scroll-view").GetComponent<ScrollRect>();
                // Records run newest first, so record-3 of the b1 group is its oldest question,
                // b1.
                Transform oldest = Group(h, "b1").Find("records/record-3");
                Assert.Equal("b1", oldest.Find("link/label").GetComponent<Text>().text);
                // Clicking a record row switches to its conversation and scrolls to that question;
                // the three frames let layout and scrolling settle before the checks.
                h.Click(oldest.gameObject);
                h.Until(() => h.Transcript.Contains("「b3」"));
                h.Frames(3);
                Assert.DoesNotContain("「alpha」", h.Transcript);
                // The clicked record's label takes the header title's colour while the other
                // records stay white.
                Color accent = Group(h, "b1").Find("header/title-mask/title").GetComponent<Text>().color;
                Assert.Equal(accent, Group(h, "b1").Find("records/record-3/link/label").GetComponent<Text>().color);
                Assert.Equal(Color.white, Group(h, "b1").Find("records/record-1/link/label").GetComponent<Text>().color);
                // A verticalNormalizedPosition of 1 is the top of a ScrollRect, where b1, the
                // first question of the conversation, stands.
                Assert.Equal(1f, scroll.verticalNormalizedPosition);
            }
        }

        [Fact]
        public void TheTitleFieldRenamesTheConversation()
        {
            using (PluginHarness h = Open())
            {
                Ask(h, "hello");
                // Click plus two frames gives the title field focus before typing.
                h.Click("content-column/title/name-input");
                h.Frames(2);
                // The caret stands at the start of the title.
                Assert.True(InputField.Type("My \n"));
                // Both the index group and the sidecar's book must take the new title; the book is
                // read inside Until because the sidecar writes it later.
                h.Until(() => Title(Groups(h)[0]) == "My hello");
                h.Until(() => Book(h)["conversations"][0]["title"].AsString() == "My hello");
            }
        }

        [Fact]
        public void APinnedConversationMovesToTheTop()
        {
            using (PluginHarness h = Open())
            {
                Ask(h, "older");
                NewConversation(h);
                Ask(h, "newer");
                // With nothing pinned, the newest conversation is on top.
                Assert.Equal("newer|older", Titles(h));
                Transform header = Group(h, "older").Find("header");
                // The pin button shows only on hover, so the header is hovered before the click.
                EventSystem.Hover(header.gameObject, true);
                h.Click(header.Find("pin").gameObject);
                // The index reorders at once, before the sidecar confirms; the order is checked
                // again after the book has the pin and five more frames, so a rebuild from the
                // sidecar's data must keep it.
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
                NewConversation(h);
                Ask(h, "drop");
                Transform header = Group(h, "drop").Find("header");
                // The delete icon is also reached by hovering the header first.
                EventSystem.Hover(header.gameObject, true);
                h.Click(header.Find("delete").gameObject);
                h.Until(() => h.Transcript.Contains("已删除会话。"));
                Assert.Equal("keep", Titles(h));
                // Deleting the active conversation falls back to the remaining one and shows its
                // reply.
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
                // The id and saveKey are read before the delete so the second client can name the
                // conversation.
                JsonValue book = Book(h);
                string id = book["activeConversationId"].AsString();
                // A second link removes the conversation behind the window's back.
                using (SidecarClient other = new SidecarClient(h.Client.Options))
                {
                    other.Start();
                    h.Until(() => other.State == ConnectionState.Ready);
                    other.SendConversationDelete(id, book["saveKey"].AsString());
                    // Waiting until the book drops the id makes sure the rename below targets a
                    // conversation that no longer exists.
                    h.Until(() => !Book(h)["conversations"].Items.Any(c => c["id"].AsString() == id));
                }
                InputField title = h.Panel.Find("content-column/title/name-input").GetComponent<InputField>();
                h.Click(title.gameObject);
                h.Frames(2);
                Assert.True(InputField.Type("Re \n"));
                // The sidecar answers conversation_not_found, shown in the transcript; both the
                // field and the index group must go back to the old title.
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
                // After the revert the header shows its time element again.
                Assert.True(header.Find("time").gameObject.activeSelf);
            }
        }

        [Fact]
        public void RecordListsGrowFiveAtATimeAndTheActiveHeaderFoldsThem()
        {
            using (PluginHarness h = Open())
            {
                // Eleven questions in one conversation make eleven records, q11 the newest.
                for (int i = 1; i <= 11; i++) Ask(h, "q" + i);
                Transform records = Groups(h)[0].Find("records");
                // Lists the labels of active record-… rows in sibling order, leaving out the
                // expand-more row.
                Func<string> rows = () => string.Join(",", records.Cast<Transform>().Where(t => t.gameObject.activeSelf && t.name.StartsWith("record-")).Select(t => t.Find("link/label").GetComponent<Text>().text));
                // Only five rows show at first, and the expand row counts the rest: 11 − 5 = 6.
                Assert.Equal("q11,q10,q9,q8,q7", rows());
                Assert.Equal("展开其余 6 条记录", records.Find("expand-more/label").GetComponent<Text>().text);
                h.Click(records.Find("expand-more").gameObject);
                // Each expand click adds up to five rows: ten, then the last one for eleven.
                Assert.Equal("q11,q10,q9,q8,q7,q6,q5,q4,q3,q2", rows());
                h.Click(records.Find("expand-more").gameObject);
                Assert.Equal(11, rows().Split(',').Length);
                h.Frames();
                // A frame after the last expand the expand row no longer exists, since nothing is
                // left to show.
                Assert.Null(records.Find("expand-more"));
                // Clicking the header of the active group folds its records list by deactivating
                // it; a second click unfolds it.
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
                // Group names stay fixed while titles and order change, so header and badge look
                // groups up by name.
                string calm = Groups(h)[0].name;
                Func<string, Transform> header = name => h.Panel.Find(Index + "/" + name + "/header");
                // Joins the names of the header's active status children, so each check expects
                // exactly one badge.
                Func<string, string> badge = name => string.Join(",", header(name).Find("status").Cast<Transform>().Where(t => t.gameObject.activeSelf).Select(t => t.name));
                // The 300 dots lengthen the message; the badge shows loading while the turn runs
                // and chevron once the reply is in.
                h.Send("calm " + new string('.', 300));
                h.Until(() => badge(calm) == "loading");
                h.Until(() => h.Transcript.Contains("收到你的消息") && badge(calm) == "chevron");

                NewConversation(h);
                string busy = Groups(h)[0].name;
                // This write tool waits for confirmation, shown as the warning badge on the busy
                // conversation.
                h.Send("game_set_research {\"techId\":1002}");
                h.Until(() => badge(busy) == "warning");

                // Five minutes of game time pass; switching away cancels the confirmation, so the
                // turn ends in the background.
                GameMain.gameTick += 5 * 60 * 60;
                // Switching to calm leaves busy's turn to end in the background, marked by the new
                // badge; calm's time reads 5分钟 because 5 × 60 × 60 = 18000 ticks were added, five
                // minutes at 60 ticks a second.
                h.Click(header(calm).gameObject);
                h.Until(() => badge(busy) == "new");
                Assert.Equal("5分钟", header(calm).Find("time/num").GetComponent<Text>().text);
                // Opening busy again turns new into chevron and shows the reply that the operation
                // was refused.
                h.Click(header(busy).gameObject);
                h.Until(() => badge(busy) == "chevron" && h.Transcript.Contains("玩家拒绝了这次操作"));
            }
        }

        [Fact]
        public void EnteringASaveBindsItsConversationsLeavingUnbindsAndSandboxBindsAgain()
        {
            using (PluginHarness h = Open())
            {
                Ask(h, "demo q");
                // Turning on sandbox mode in the running save reaches the book's sandbox flag.
                GameMain.data.gameDesc.isSandboxMode = true;
                h.Until(() => Book(h)["sandbox"].AsBool());

                string demo = Path.Combine(Game.Demo.Dir, "demo-save.json"), other = Path.Combine(h.Root, "other-save.json");
                // A copy of the demo save with its save name and timestamp replaced counts as a
                // second save.
                File.WriteAllText(other, File.ReadAllText(demo).Replace("\"演示存档\"", "\"第二存档\"").Replace("2024-03-01T08:00:00", "2024-05-01T08:00:00"));
                GameLoader.LoadSave(other);
                // Loading the other save binds a fresh conversation: the old question is gone, the
                // index holds one new conversation, and that save's book has sandbox off.
                h.Until(() => h.Transcript.Contains("已为存档「第二存档」开启新对话。"));
                Assert.DoesNotContain("demo q", h.Transcript);
                Assert.Equal("新对话", Titles(h));
                Assert.False(Book(h, "第二存档")["sandbox"].AsBool());

                // Leaving the game unbinds: the window closes and the index empties, and the
                // transcript, read with Hidden because the window is closed, holds only the unbind
                // notice.
                GameMain.isRunning = false;
                Transform transcript = h.Panel.Find("content-column/output/scroll-view/viewport/content");
                h.Until(() => Hidden(transcript) == "已离开存档，对话暂时解绑。");
                Assert.False(h.WindowOpen);
                Assert.Empty(Groups(h));

                // Reloading the demo save with sandbox mode rebinds its book; the restored history
                // shows before the window is reopened, where notices report 2 restored messages
                // (the question and its reply) and the sandbox tools.
                GameLoader.LoadSave(demo);
                GameMain.data.gameDesc.isSandboxMode = true;
                h.Until(() => Hidden(transcript).Contains("demo q"));
                h.Press(KeyCode.R);
                Assert.Contains("已绑定存档「演示存档」的对话（恢复 2 条历史）。", h.Transcript);
                Assert.Contains("该存档已启用游戏沙盒工具", h.Transcript);
                Assert.Contains("「demo q」", h.Transcript);
                Assert.Equal("demo q", Titles(h));
            }
        }

        [Fact]
        public void ReturnOnTheLastReplyAsksTheSameQuestionAgain()
        {
            using (PluginHarness h = Open())
            {
                Ask(h, "first");
                Ask(h, "again");
                // Only the last reply offers it (with withdraw).
                GameObject back = Shown(h, "return").Single();
                Assert.Same(back.transform.parent, Shown(h, "withdraw").Single().transform.parent);
                // Return drops the last reply at once but keeps its question, shown as the plain
                // line \nagain\n, and no return button shows until the new reply arrives.
                h.Click(back);
                // The old reply goes at once; the question stays and nothing is offered until the new reply is in.
                Assert.Equal(1, Count(h.Transcript, "「first」"));
                Assert.Equal(0, Count(h.Transcript, "「again」"));
                Assert.Contains("\nagain\n", h.Transcript);
                Assert.Empty(Shown(h, "return"));
                h.Until(() => Shown(h, "return").Count == 1);
                Assert.Equal(1, Count(h.Transcript, "「again」"));
                // The book holds the re-asked turn once, not twice; 5 字 is the length of both
                // first and again.
                Assert.Equal("user:first\nassistant:收到你的消息（5 字）：「first」。\nuser:again\nassistant:收到你的消息（5 字）：「again」。", History(h));
            }
        }

        [Fact]
        public void WithdrawRemovesTheLastTurnHereAndInTheSidecar()
        {
            using (PluginHarness h = Open())
            {
                Ask(h, "keep me");
                Ask(h, "take back");
                // Withdraw removes the last question and reply from the transcript and the index
                // at once; the book follows later, so it is awaited.
                h.Click(Shown(h, "withdraw").Single());
                Assert.DoesNotContain("take back", h.Transcript);
                Assert.Contains("「keep me」", h.Transcript);
                Assert.Equal("keep me", Groups(h)[0].Find("records/record-1/link/label").GetComponent<Text>().text);
                Assert.Null(Groups(h)[0].Find("records/record-2"));
                h.Until(() => !History(h).Contains("take back"));
                Assert.Equal("user:keep me\nassistant:收到你的消息（7 字）：「keep me」。", History(h));
                // The reply that is now last offers withdraw.
                Assert.Single(Shown(h, "withdraw"));
            }
        }

        [Fact]
        public void ACompactionCardAppearsAndWithdrawUndoesIt()
        {
            using (PluginHarness h = Open())
            {
                // With compactAfter set to 4 through config.set, c1 and c2 make four messages and
                // c3 brings a card naming the 4 compacted messages, 2 of them questions, and the
                // book starts with the compaction entry.
                JsonValue set = JsonValue.NewObject();
                set.Set("compactAfter", 4);
                Assert.True(h.Client.Send("config.set", set));
                foreach (string q in new[] { "c1", "c2" }) Ask(h, q);
                h.Send("c3");
                h.Until(() => h.Transcript.Contains("已压缩较早的 4 条消息（其中提问 2 条）：c1；c2") && h.Status == "就绪");
                Assert.Contains("自动压缩上下文", h.Transcript);
                Assert.Equal("assistant:compaction\nuser:c3\nassistant:收到你的消息（2 字）：「c3」。", History(h));

                // Here withdraw undoes the compaction rather than the turn: the card and its
                // notice leave the transcript and the history is back to six lines, the four
                // earlier messages plus c3 and its reply.
                h.Click(Shown(h, "withdraw").Single());
                h.Until(() => h.Transcript.Contains("已撤销压缩"));
                Assert.DoesNotContain("已压缩较早", h.Transcript);
                Assert.DoesNotContain("自动压缩上下文", h.Transcript);
                Assert.Equal(6, History(h).Split('\n').Length);
            }
        }
    }
}
