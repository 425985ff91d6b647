using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using UnityEngine;
using UnityEngine.UI;
using DallaTor.Common.Protocol;
using DallaTor.Game;
using DallaTor.Game.Tools;
using Xunit;

namespace DallaTor.Tests.Host
{
    /// <summary>Cards, links, tethers, AI goals, exports and markers, driven through the Plugin component.</summary>
    [Collection("plugin")]
    public sealed class CardsGoalsTests
    {
        /// <summary>The player picks "takeover": write tools run without the confirm dialog.</summary>
        private static PluginHarness Takeover()
        {
            PluginHarness h = new PluginHarness();
            h.Plugin.ApplyPermissionLevelFromSettings("takeover");
            h.Until(() => h.Client.Config.PermissionLevel == "takeover");
            return h;
        }

        /// <summary>
        /// Opens the window if closed, sends the text and waits until the turn has ended: the reply
        /// (not a tool card) has brought the expected text once more and the status is back to ready.
        /// </summary>
        private static void Ask(PluginHarness h, string text, string expect = "的结果")
        {
            if (!h.WindowOpen) h.Press(KeyCode.R);
            int before = Count(h.Transcript, expect);
            h.Send(text);
            h.Until(() => Count(h.Transcript, expect) > before && h.Status == "就绪");
        }

        private static int Count(string text, string part) { return (text.Length - text.Replace(part, "").Length) / part.Length; }

        /// <summary>The newest shown card whose name starts with the prefix.</summary>
        private static GameObject Card(PluginHarness h, string prefix)
        {
            return h.Panel.Find("content-column/output/scroll-view/viewport/content").GetComponentsInChildren<Button>(false)
                .Select(b => b.gameObject).Last(g => g.name.StartsWith(prefix, StringComparison.Ordinal));
        }

        private const string TetherBuilding = "game_tether_add {\"kind\":\"building\",\"planetId\":102,\"buildingId\":17}";

        private static Vector3 Building17 { get { return GameMain.data.localPlanet.factory.entityPool[17].pos; } }

        /// <summary>The live warnings of the tether signal.</summary>
        private static WarningData[] TetherWarnings()
        {
            return GameMain.data.warningSystem.warningPool.Where(w => w.id > 0 && w.signalId == 519).ToArray();
        }

        /// <summary>
        /// The player loads another save: the demo save under another seed, changed by edit (or the
        /// demo save itself when there is no edit). Waits until the sidecar has bound it.
        /// </summary>
        private static void SwitchSave(PluginHarness h, Action<JsonObject> edit = null)
        {
            string path = Path.Combine(Game.Demo.Dir, "demo-save.json");
            if (edit != null)
            {
                JsonObject save = JsonNode.Parse(File.ReadAllText(path)).AsObject();
                save["gameDesc"]["seedKey64"] = 99;
                edit(save);
                path = Path.Combine(h.Root, "other-save.json");
                File.WriteAllText(path, save.ToJsonString());
            }
            string conversation = Conversation(h);
            GameLoader.LoadSave(path);
            h.Until(() => Conversation(h) != null && Conversation(h) != conversation);
            h.Frames(3);
        }

        /// <summary>The chat window's conversation: the sidecar binds a new one for a new save.</summary>
        private static string Conversation(PluginHarness h)
        {
            return ((DallaTor.UI.ChatWindow)typeof(Plugin).GetField("_chat", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(h.Plugin)).ActiveConversationId;
        }

        /// <summary>The lines of the game's goal panel, or null while it is hidden.</summary>
        private static string GoalPanel()
        {
            UIGoalPanel panel = UIRoot.instance.uiGame.goalPanel;
            return panel.active ? panel.goalText.text : null;
        }

        /// <summary>The AI goal store kept in the save (the hidden player to-do module).</summary>
        private static GoalStoreState StoredGoals()
        {
            DigitalSystem digital = GameMain.data.galacticDigital;
            TodoModule store = digital.todos.buffer.Take(digital.todos.cursor).Single(t => t != null && t.content.StartsWith("icarus2-goals:", StringComparison.Ordinal));
            return GoalStoreState.Parse(store.content);
        }

        [Fact]
        public void BlueprintCardOpensTheInspectorAndPastesFromTheGlobeView()
        {
            string docs = GameConfig.gameDocumentFolder;
            using (PluginHarness h = Takeover())
            {
                try
                {
                    GameConfig.gameDocumentFolder = Path.Combine(h.Root, "docs");
                    Ask(h, "save it game_copy_blueprint {\"entityIds\":[3,4],\"name\":\"熔炉\"}");
                    GameObject card = Card(h, "blueprint-card-");
                    Assert.Contains("熔炉", PluginHarness.Texts(card.transform));
                    UIGame ui = UIRoot.instance.uiGame;
                    string file = Path.Combine(GameConfig.blueprintFolder, "DallaTor", "熔炉.txt");

                    h.Click(card);
                    Assert.False(h.WindowOpen);
                    Assert.True(ui.blueprintBrowser.active && ui.blueprintBrowser.inspector.active);
                    Assert.Equal(Path.GetDirectoryName(file), ui.blueprintBrowser.currentDirectory);
                    Assert.Equal(file, ui.blueprintBrowser.inspector.blueprintPath);

                    // Without blueprints unlocked the window stays open with the reason.
                    GameMain.history.blueprintLimit = 0;
                    h.Press(KeyCode.R);
                    GameObject use = card.transform.Find("content/actions/use").gameObject;
                    h.Click(use);
                    Assert.True(h.WindowOpen);
                    Assert.Contains("尚未解锁蓝图粘贴", h.Transcript);

                    // From the planet map: the map closes before paste mode starts.
                    GameMain.history.blueprintLimit = 2000;
                    ui.OpenGlobemap();
                    h.Click(use);
                    Assert.False(h.WindowOpen || ui.globemap.active);
                    PlayerAction_Build build = GameMain.mainPlayer.controller.actionBuild;
                    Assert.Equal(EBlueprintMode.Paste + " " + file, build.blueprintMode + " " + build.pastingPath);
                }
                finally { GameConfig.gameDocumentFolder = docs; }
            }
        }

        /// <summary>Where a card's file is looked for: relPath inside the blueprint folder, then fileName there, then path.</summary>
        [Fact]
        public void BlueprintCardPathsResolveInsideTheBlueprintFolder()
        {
            string docs = GameConfig.gameDocumentFolder, root = Path.Combine(Path.GetTempPath(), "dallator-bp-" + Guid.NewGuid().ToString("N"));
            try
            {
                GameConfig.gameDocumentFolder = root;
                string lib = GameConfig.blueprintFolder, outside = Path.Combine(root, "c.txt");
                Directory.CreateDirectory(Path.Combine(lib, "sub"));
                foreach (string f in new[] { Path.Combine(lib, "a.txt"), Path.Combine(lib, "sub", "b.txt"), outside }) File.WriteAllText(f, "x");
                Func<string, string, string, string> resolve = (rel, name, path) => BlueprintActions.ResolvePath(BlueprintCardInfo.Parse(
                    DallaTor.Common.Json.JsonValue.NewObject().SetIfNotNull("relPath", rel).SetIfNotNull("fileName", name).SetIfNotNull("path", path)));

                Assert.Equal(Path.Combine(lib, "sub", "b.txt"), resolve("sub\\b.txt", "a.txt", null));
                // '..' and absolute paths are refused; the bare file name is looked up in the folder instead.
                Assert.Equal(Path.Combine(lib, "a.txt"), resolve("sub/../../c.txt", "x/a.txt", null));
                Assert.Equal(Path.Combine(lib, "a.txt"), resolve(outside, "a.txt", null));
                Assert.Null(resolve("../c.txt", null, null));
                // A name the folder lacks: an existing path is taken, else the folder's path (reported missing).
                Assert.Equal(outside, resolve(null, "c.txt", outside));
                Assert.Equal(Path.Combine(lib, "d.txt"), resolve(null, null, Path.Combine(root, "d.txt")));
            }
            finally
            {
                GameConfig.gameDocumentFolder = docs;
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void LinkCardFocusesTheBuildingAndItsButtonTogglesTheTether()
        {
            using (PluginHarness h = Takeover())
            {
                Ask(h, "mark it " + TetherBuilding);
                // The tool's GameTether.Added and the sidecar's link_card give one card.
                GameObject card = Card(h, "link-card-");
                Assert.Single(card.transform.parent.Cast<Transform>(), t => t.name.StartsWith("link-card-", StringComparison.Ordinal));
                Assert.Contains("#17", PluginHarness.Texts(card.transform));
                Text use = card.transform.Find("content/actions/use/label").GetComponent<Text>();
                Assert.Equal("已定位", use.text);

                UIGlobemap map = UIRoot.instance.uiGame.globemap;
                h.Click(card);
                Assert.True(map.active);
                Assert.Equal(Building17, map.viewTarget);

                h.Click(use.transform.parent.gameObject);
                Assert.Equal("定位 0", use.text + " " + GameTether.List()["items"].Count);
                h.Click(use.transform.parent.gameObject);
                Assert.Equal("已定位 1", use.text + " " + GameTether.List()["items"].Count);
                Ask(h, "game_tether_clear");
                Assert.Equal("定位 0", use.text + " " + GameTether.List()["items"].Count);
            }
        }

        [Fact]
        public void TethersKeepTheirMarkerAndArrowUntilReachedOrClearedFromTheWarningBar()
        {
            using (PluginHarness h = Takeover())
            {
                Ask(h, TetherBuilding);
                Ask(h, "game_tether_add {\"kind\":\"planet\",\"planetId\":201}");
                Ask(h, "game_tether_list");
                Assert.Contains("当前方位指示 2 个", h.Transcript);
                PlayerNavigation nav = GameMain.mainPlayer.navigation;
                Assert.Equal(Building17, TetherWarnings().Single().localPos);
                Assert.Equal(201, nav.indicatorAstroId);

                // The player walks to the building: its tether and marker go, the arrow stays.
                GameMain.mainPlayer.position = Building17;
                h.Frames(2);
                Assert.Empty(TetherWarnings());
                Assert.Equal("1 201", GameTether.List()["items"].Count + " " + nav.indicatorAstroId);

                // A right click on the tether's icon in the warning bar clears all.
                GameMain.mainPlayer.position = Vector3.zero;
                Ask(h, TetherBuilding);
                h.Frames(2);
                UnityEngine.EventSystems.EventSystem.Hover(UIRoot.instance.uiGame.warningWindow.transform.Find("signal-519").gameObject, true);
                h.Press(KeyCode.Mouse1);
                Assert.Equal("0 0", GameTether.List()["items"].Count + " " + nav.indicatorAstroId);
                Assert.Empty(TetherWarnings());
            }
        }

        [Fact]
        public void AiGoalsShowInTheFreeExploreGoalPanelAndStayInTheSave()
        {
            using (PluginHarness h = Takeover())
            {
                // The demo save is free explore, where the game hides the goal panel: its stored AI goal keeps it shown.
                Assert.Equal(EGoalLevel.Story, GameMain.data.gameDesc.goalLevel);
                Assert.Equal("齿轮生产\n  造 60 个齿轮 24/60", GoalPanel());
                Ask(h, "game_todo_write {\"todos\":[{\"content\":\"铺设传送带\",\"status\":\"in_progress\"}]}");
                Assert.Equal("铺设传送带", StoredGoals().todos.Single().text);
                Ask(h, "game_todo_add {\"group\":\"熔炉\",\"goals\":[{\"templateId\":102,\"title\":\"建 4 台熔炉\"}]}");
                // A list with an unknown template adds none of its goals.
                Ask(h, "game_todo_add {\"group\":\"钢材\",\"goals\":[{\"templateId\":102},{\"templateId\":7}]}", "没有完成");
                Ask(h, "game_todo_remove {\"groupId\":910000}");
                h.Frames(2);
                Assert.DoesNotContain("goalPanelOff", h.Transcript);
                Assert.DoesNotContain("齿轮", GoalPanel());
                Assert.Contains("铺设传送带 0/1", GoalPanel());
                Assert.Contains("熔炉\n  建 4 台熔炉 0/0", GoalPanel());
                GoalStoreState stored = StoredGoals();
                Assert.Equal("建 4 台熔炉 铺设传送带", string.Join(" ", stored.goals.Select(g => g.title).Concat(stored.todos.Select(t => t.text))));

                // The game completes the goal: its stage is written back to the save.
                GameMain.data.goalSystem.GetGoalDataById(stored.goals[0].goalId).stage = EGoalStage.Completed;
                h.Frames(2);
                Assert.Equal((int)EGoalStage.Completed, StoredGoals().goals[0].stage);
            }
            // Unloaded: the patch is gone and the game's own rule hides the panel again.
            Assert.True(GameGoals.HasActiveAiGoals());
            Assert.False(UIGoalPanel.DetermineVisible());
        }

        [Fact]
        public void FreeExploreLeftNativeHidesAiGoalsWhileASandboxSaveGetsItsGoalSystem()
        {
            using (PluginHarness h = new PluginHarness("[Goals]\nShowAiGoalsInFreeExplore = false\n"))
            {
                Assert.Null(GoalPanel());
                Ask(h, "game_todo_write {\"todos\":[{\"content\":\"铺设传送带\"}]}");
                Assert.Contains("目标面板当前关闭", h.Transcript);

                // A sandbox save has no goal system; with its stored AI goal the plug-in starts one.
                SwitchSave(h, save => save["gameDesc"]["isSandboxMode"] = true);
                Assert.True(GameMain.gameScenario.goalLogic.isInit && GameMain.data.gameDesc.isSandboxMode);
                Assert.Equal("齿轮生产\n  造 60 个齿轮 24/60", GoalPanel());
            }
        }

        [Fact]
        public void ASaveSwitchClearsTethersAndLeftoverTetherWarnings()
        {
            using (PluginHarness h = Takeover())
            {
                Ask(h, TetherBuilding);
                Text use = Card(h, "link-card-").transform.Find("content/actions/use/label").GetComponent<Text>();
                // The other save holds a tether marker left from an earlier run and a statistics-plan warning without its plan.
                SwitchSave(h, save =>
                {
                    save["warningSystem"]["warningPool"].AsArray().Add(JsonNode.Parse("{\"id\":3,\"state\":1,\"signalId\":519,\"factoryId\":-6,\"objectId\":-51901,\"astroId\":102}"));
                    save["warningSystem"]["warningPool"].AsArray().Add(JsonNode.Parse("{\"id\":4,\"state\":1,\"signalId\":518,\"factoryId\":-5,\"objectId\":3}"));
                });
                Assert.Equal("定位 0", use.text + " " + GameTether.List()["items"].Count);
                Assert.Equal("501 503", string.Join(" ", GameMain.data.warningSystem.warningPool.Where(w => w.id > 0).Select(w => w.signalId)));
                Ask(h, TetherBuilding);
                Assert.Single(TetherWarnings());
            }
            // Unloading the plug-in takes its tethers and markers away.
            Assert.Equal(0, GameTether.List()["items"].Count);
            Assert.Empty(TetherWarnings());
        }

        [Fact]
        public void LongMarkerLabelsAreShortenedOncePerSave()
        {
            using (PluginHarness h = new PluginHarness())
            {
                MarkerComponent[] markers = GameMain.data.galacticDigital.markerPool;
                Assert.Equal("铁矿 铁矿区", markers[1].word + " " + markers[1].name);
                markers[2].word = "主基地";
                h.Frames(2);
                Assert.Equal("主基地", markers[2].word);

                SwitchSave(h, save => { JsonNode m = save["galacticDigital"]["markerPool"][1]; m["word"] = "采矿前哨"; m["name"] = ""; });
                markers = GameMain.data.galacticDigital.markerPool;
                Assert.Equal("采矿 采矿前哨", markers[2].word + " " + markers[2].name);
            }
        }

        [Fact]
        public void LinksInAReplyOpenTheWebPageTheTechTheRecipeTheAchievementAndTheBuilding()
        {
            using (PluginHarness h = new PluginHarness())
            {
                Application.OpenedUrls.Clear();
                Ask(h, "看 [官网](https://example.com/dsp) [电磁学](tech:1001) [齿轮](recipe:1201) [成就](achievement:1) [基地](dsp://entity/building/102/17)", "收到你的消息");
                Text body = h.Panel.Find("content-column/output/scroll-view/viewport/content").GetComponentsInChildren<Text>(false).Last(t => t.text.Contains("<link="));
                int[] ids = System.Text.RegularExpressions.Regex.Matches(body.text, "<link=(\\d+)>").Select(m => int.Parse(m.Groups[1].Value)).ToArray();
                Assert.Contains("收到你的消息", body.text);
                Assert.Equal(5, ids.Length);
                UIGame ui = UIRoot.instance.uiGame;
                Action<int> click = id =>
                {
                    if (!h.WindowOpen) h.Press(KeyCode.R);
                    Assert.True(body.ClickLink(id));
                    h.Frames();
                };

                click(ids[0]);
                Assert.Equal("https://example.com/dsp", Application.OpenedUrls.Single());
                Assert.True(h.WindowOpen);
                click(ids[1]);
                Assert.False(h.WindowOpen);
                Assert.True(ui.techTree.active && ui.techTree.selectedTechId == 1001);
                click(ids[2]);
                Assert.True(ui.replicator.active && ui.replicator.focusedRecipeId == LDB.items.Select(1201).maincraft.ID);
                click(ids[3]);
                Assert.Equal(1, ui.statWindow.achievementPanelUI.highlightedId);
                click(ids[4]);
                Assert.True(ui.globemap.active);
                Assert.Equal(Building17, ui.globemap.viewTarget);
            }
        }

        [Fact]
        public void CardsComeBackWithTheConversationAndStillAct()
        {
            string docs = GameConfig.gameDocumentFolder;
            using (PluginHarness h = Takeover())
            {
                try
                {
                    GameConfig.gameDocumentFolder = Path.Combine(h.Root, "docs");
                    Ask(h, "game_copy_blueprint {\"entityIds\":[3],\"name\":\"熔炉\"}");
                    Ask(h, TetherBuilding);
                    SwitchSave(h, save => { });
                    Assert.DoesNotContain("熔炉", h.Transcript);
                    // Back in the first save, its conversation is replayed from the sidecar's history (cards[], linkCards[]).
                    SwitchSave(h);
                    h.Click(Card(h, "link-card-"));
                    Assert.Equal(Building17, UIRoot.instance.uiGame.globemap.viewTarget);
                    h.Click(Card(h, "blueprint-card-").transform.Find("content/actions/view").gameObject);
                    Assert.Equal(Path.Combine(GameConfig.blueprintFolder, "DallaTor", "熔炉.txt"), UIRoot.instance.uiGame.blueprintBrowser.inspector.blueprintPath);
                }
                finally { GameConfig.gameDocumentFolder = docs; }
            }
        }

        [Fact]
        public void TheSidecarsKnowledgeSearchReadsTheGameExports()
        {
            using (PluginHarness h = new PluginHarness())
            {
                Ask(h, "kb_search {\"query\":\"齿轮\"}");
                Assert.Contains("[items #1201] 齿轮", h.Transcript);
                Assert.Contains("[recipes #5] 齿轮", h.Transcript);
                // The export calls are internal: no tool card of their own.
                Assert.DoesNotContain("导出", h.Transcript.Replace("导出数据", ""));
            }
        }
    }
}
