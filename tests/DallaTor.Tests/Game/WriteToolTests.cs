/*
 * Runs every write tool through a dispatcher against the demo save and checks three things: what
 * each call changes in the game state, what game_undo_last_write restores, and the exact refusal
 * text for bad input. The constructor reloads the demo, clears the shared undo stack, builds the
 * in-game UI through GameUi and points the game's document folder at a temporary directory.
 * Dispose undoes all of this, so each test starts from the same save. Write expects a call to
 * succeed and returns its data. Refused expects a call to fail and returns its message. Undo is a
 * successful undo call and returns its display text. Package, Assembler and Box read live
 * inventory and building state to compare against.
 */
using System;
using System.IO;
using DallaTor.Common.Json;
using DallaTor.Game.Tools;
using UnityEngine;
using Xunit;
using static DallaTor.Tests.Game.Demo;

namespace DallaTor.Tests.Game
{
    /// <summary>Each write tool on the demo save through the dispatcher, its refusals and game_undo_last_write.</summary>
    [Collection("game")]
    public class WriteToolTests : IDisposable
    {
        /// <summary>
        /// One dispatcher per test instance, built on the plugin's logger. Every call in a test
        /// goes through it, so undo sees the writes made earlier in the same test.
        /// </summary>
        private readonly GameToolDispatcher _tools = new GameToolDispatcher(Plugin.Log);
        private readonly UIGame _ui;
        /// <summary>
        /// The "N" format gives 32 hex digits with no dashes. Each test instance gets its own
        /// folder, and Dispose deletes it recursively.
        /// </summary>
        private readonly string _docs = Path.Combine(Path.GetTempPath(), "dallator-write-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Captured as the field initialiser runs, before the constructor overwrites the static.
        /// Dispose puts this value back.
        /// </summary>
        private readonly string _oldDocs = GameConfig.gameDocumentFolder;

        /// <summary>
        /// The order matters: Load resets the game to the demo save, then the undo stack is emptied
        /// so an entry from another test can't be undone here. After that the UI is built, because
        /// game_open_panel acts on its windows.
        /// </summary>
        public WriteToolTests()
        {
            Load();
            WriteActionStack.Clear();
            _ui = GameUi.Build();
            GameConfig.gameDocumentFolder = _docs;
        }

        /// <summary>
        /// Clears the undo stack again, before the UI is torn down, so no entry left behind still
        /// points at windows or folders from this instance.
        /// </summary>
        public void Dispose()
        {
            WriteActionStack.Clear();
            GameUi.Tear();
            GameConfig.gameDocumentFolder = _oldDocs;
            if (Directory.Exists(_docs)) Directory.Delete(_docs, true);
        }

        /// <summary>
        /// Single quotes become double quotes so JSON can be written inline without escaping. As a
        /// result, no argument text here can contain an apostrophe.
        /// </summary>
        private JsonValue Write(string name, string args = "{}")
        {
            // Run ticks the engine and dispatcher frame by frame until this call's outcome
            // arrives, and fails the test after 200 frames.
            GameToolOutcome o = Run(_tools, name, args.Replace('\'', '"'));
            // The error code and message are the assertion text, so a failed write reports why it
            // was refused.
            Assert.True(o.Ok, o.ErrorCode + " " + o.ErrorMessage);
            return o.Data;
        }

        /// <summary>The message of a refused call.</summary>
        private string Refused(string name, string args = "{}")
        {
            // Only Ok is checked, not the error code. Callers compare the returned message exactly
            // or by prefix.
            GameToolOutcome o = Run(_tools, name, args.Replace('\'', '"'));
            Assert.False(o.Ok);
            return o.ErrorMessage;
        }

        /// <summary>
        /// Undo is itself a dispatched write. Its display text names what was reverted.
        /// </summary>
        private string Undo() { return Write("game_undo_last_write")["display"].AsString(); }

        private static int Package(int itemId) { return GameMain.mainPlayer.package.GetItemCount(itemId); }

        /// <summary>
        /// Returned by ref, so the test reads the pool entry itself, not a copy. The entity's
        /// assemblerId is the index into the assembler pool.
        /// </summary>
        private static ref AssemblerComponent Assembler(int entityId)
        {
            PlanetFactory f = GameMain.localPlanet.factory;
            return ref f.factorySystem.assemblerPool[f.entityPool[entityId].assemblerId];
        }

        /// <summary>
        /// Same indirection through the entity's storageId, but StorageComponent is returned as is,
        /// with no ref.
        /// </summary>
        private static StorageComponent Box(int entityId)
        {
            PlanetFactory f = GameMain.localPlanet.factory;
            return f.factoryStorage.storagePool[f.entityPool[entityId].storageId];
        }

        [Fact]
        public void PlaceMarkerAddsALocationWarningThatUndoRemoves()
        {
            Assert.Contains("天苑四 II", Write("game_place_marker", "{'latitude':40,'longitude':-20,'planetId':102}")["display"].AsString());
            WarningData w = GameMain.data.warningSystem.warningPool[3];
            Assert.Equal("519 102 1", w.signalId + " " + w.astroId + " " + w.state);
            // Latitude is checked from the stored position: with y as the polar axis, asin of the
            // normalised y, converted to degrees, gives back 40.
            Assert.Equal(200.2f, w.localPos.magnitude, 3);
            Assert.Equal(40.0, Math.Asin(w.localPos.normalized.y) * 180 / Math.PI, 2);
            Assert.Equal("已撤销：移除刚放置的定位标记", Undo());
            // Undo clears slot 3, leaving an id of 0.
            Assert.Equal(0, GameMain.data.warningSystem.warningPool[3].id);
            Assert.Equal("定位标记只能放在玩家当前所在的行星", Refused("game_place_marker", "{'latitude':1,'longitude':1,'planetId':201}"));
            Assert.Equal("latitude 必须在 -90..90", Refused("game_place_marker", "{'latitude':95,'longitude':1}"));
            Assert.Equal("需要 latitude 与 longitude", Refused("game_place_marker", "{'latitude':5}"));
            // The cursor still stands at 4 after the placement, the undo and the three refusals.
            Assert.Equal(4, GameMain.data.warningSystem.warningCursor);
        }

        [Fact]
        public void OpenPanelOpensAWindowAndUndoClosesOnlyWhatItOpened()
        {
            // The panel name is accepted with surrounding spaces and an initial capital.
            Assert.Equal("已打开背包面板", Write("game_open_panel", "{'panel':' Inventory '}")["display"].AsString());
            Assert.True(_ui.inventoryWindow.active);
            Assert.Equal("已撤销：关闭背包", Undo());
            Assert.False(_ui.inventoryWindow.active);
            Write("game_open_panel", "{'panel':'starmap'}");
            Assert.True(_ui.starmap.active);
            // Opening the starmap also switches the static view mode. GameUi.Tear resets it to
            // Normal.
            Assert.Equal(EViewMode.Starmap, UIGame.viewMode);
            // A window already open is left alone: no undo entry, so the starmap stays the last write.
            _ui.techTree._Open();
            // The write succeeds, but it opened nothing, so no undo entry is added and the
            // following undo closes the starmap instead.
            Write("game_open_panel", "{'panel':'tech'}");
            Assert.Equal("已撤销：关闭星图", Undo());
            Assert.False(_ui.starmap.active);
            Assert.True(_ui.techTree.active);
            Assert.StartsWith("不支持的面板", Refused("game_open_panel", "{'panel':'weather'}"));
        }

        [Fact]
        public void SetResearchMovesTheTechToTheFrontAndUndoRestoresTheQueue()
        {
            GameHistoryData h = GameMain.history;
            Assert.Equal("研究目标已切换为 基础物流系统（#1101），已在研究队列", Write("game_set_research", "{'techId':'基础物流系统'}")["display"].AsString());
            // The queue has eight slots. Asking for 1101 moves it ahead of 1002 without dropping
            // 1201, and the unused slots are 0.
            Assert.Equal("1101,1002,1201,0,0,0,0,0", string.Join(",", h.techQueue));
            Assert.Equal(1101, h.currentTech);
            // Undo restores the previous target, 1002, and the queue order from before the write.
            Assert.Equal("已撤销：恢复研究目标 1002", Undo());
            Assert.Equal("1002,1101,1201,0,0,0,0,0", string.Join(",", h.techQueue));
            // A paused queue whose first tech is asked for resumes; undo pauses it again.
            h.PauseTechQueue();
            Write("game_set_research", "{'techId':1002}");
            Assert.Equal(1002, h.currentTech);
            Undo();
            Assert.Equal("0 True", h.currentTech + " " + h.techQueuePaused);
            Assert.Equal("该科技的前置科技尚未解锁", Refused("game_set_research", "{'techId':1201}"));
            Assert.Equal("该科技已完成，不需要设为研究目标", Refused("game_set_research", "{'techId':'1001'}"));
            Assert.Equal("找不到该科技", Refused("game_set_research", "{'techId':'曲速'}"));
        }

        [Fact]
        public void SetRecipeReturnsTheBuffersAndUndoRestoresOnlyTheRecipe()
        {
            JsonValue d = Write("game_set_recipe", "{'planetId':102,'buildingId':5,'recipeId':6}");
            // changed counts buildings whose recipe was switched, and skipped counts those left as
            // they were.
            Assert.Equal("1 0 True", d["changed"].AsInt() + " " + d["skipped"].AsInt() + " " + d["undoable"].AsBool());
            Assert.Equal("{\"buildingId\":5,\"buildingName\":\"制造台 Mk.I\",\"fromRecipeId\":5,\"fromRecipeName\":\"齿轮\",\"toRecipeId\":6,\"toRecipeName\":\"磁线圈\"}", d["items"][0].ToJson());
            ref AssemblerComponent a = ref Assembler(5);
            // Switching recipe empties the served input buffers and the produced count.
            Assert.Equal("6 0,0 0", a.recipeId + " " + string.Join(",", a.served) + " " + a.produced[0]);
            // The building's sign icon follows the new recipe.
            Assert.Equal(1202u, GameMain.localPlanet.factory.entitySignPool[5].iconId0);
            // The 6 iron ingots buffered and the 12 gears made went to the inventory.
            Assert.Equal("6 62", Package(1101) + " " + Package(1201));
            Assert.Equal("已撤销：恢复 1 台建筑的配方", Undo());
            // Only the recipe and its inputs come back. The line after shows the inventory keeps
            // the items the switch handed over: 6 of item 1101 and 62 of item 1201.
            Assert.Equal("5 1101", Assembler(5).recipeId + " " + Assembler(5).requires[0]);
            Assert.Equal("6 62", Package(1101) + " " + Package(1201));
            Assert.Equal("配方 电路板 尚未解锁", Refused("game_set_recipe", "{'buildingId':5,'recipeId':50}"));
            Assert.Equal("配方 齿轮 的类型与建筑不匹配（需要 Smelt，实际 Assemble）", Refused("game_set_recipe", "{'buildingId':3,'recipeId':5}"));
            Assert.Equal("建筑 #15 不是可改配方的生产建筑", Refused("game_set_recipe", "{'buildingId':15,'recipeId':5}"));
            GameMain.mainPlayer.mecha.buildArea = 10f;
            Assert.Equal("建筑 #5 超出机甲建造范围", Refused("game_set_recipe", "{'buildingId':5,'recipeId':0}"));
            Assert.Equal(5, Assembler(5).recipeId);
        }

        [Fact]
        public void SetAssemblerBatchChangesEachAndUndoRestoresThemAll()
        {
            JsonValue d = Write("game_set_assembler_batch", "{'selections':[{'buildingId':3,'recipeId':3},{'buildingId':4,'recipeId':1},{'buildingId':5,'recipeId':5}]}");
            // Building 5 already runs recipe 5, so it is skipped: 2 changed, 1 skipped, all on
            // planet 102.
            Assert.Equal("2 1 102", d["changed"].AsInt() + " " + d["skipped"].AsInt() + " " + d["planetId"].AsInt());
            Assert.Equal("3 1", Assembler(3).recipeId + " " + Assembler(4).recipeId);
            Assert.Equal("4 3", Package(1001) - 137 + " " + Package(1101));
            Assert.Equal("已撤销：恢复 2 台建筑的配方", Undo());
            Assert.Equal("1 3", Assembler(3).recipeId + " " + Assembler(4).recipeId);
            // One bad selection refuses the whole batch before anything changes.
            Assert.Equal("buildingId 重复：3", Refused("game_set_assembler_batch", "{'selections':[{'buildingId':3,'recipeId':3},{'buildingId':3,'recipeId':0}]}"));
            // The second selection fails, so building 3 keeps recipe 1 even though its own
            // selection was valid.
            Assert.Equal("配方 电路板 尚未解锁", Refused("game_set_assembler_batch", "{'selections':[{'buildingId':3,'recipeId':0},{'buildingId':6,'recipeId':50},{'buildingId':5,'recipeId':50}]}"));
            Assert.Equal(1, Assembler(3).recipeId);
            // Joining 21 nulls gives 20 commas. Each comma becomes a selection plus a comma, and
            // one more is appended, so the array holds 21 selections, one over the limit.
            string many = "[" + string.Join(",", new string[21]).Replace(",", "{'buildingId':3,'recipeId':1},") + "{'buildingId':3,'recipeId':1}]";
            Assert.Equal("selections 一次最多 20 项", Refused("game_set_assembler_batch", "{'selections':" + many + "}"));
        }

        [Fact]
        public void StorageSetFilterFiltersEmptyAndMatchingGridsAndUndoClearsIt()
        {
            JsonValue d = Write("game_storage_set_filter", "{'planetId':102,'buildingId':16,'itemId':1104}");
            Assert.Equal("29 30 铜块", d["changedGrids"].AsInt() + " " + d["slots"].AsInt() + " " + d["itemName"].AsString());
            StorageComponent box = Box(16);
            Assert.Equal("Filtered 0 1104 1104", box.type + " " + box.grids[0].filter + " " + box.grids[1].filter + " " + box.grids[2].itemId);
            // The filtered box now takes copper ingots only.
            Assert.Equal(20, Write("game_storage_deposit", "{'buildingId':16,'itemId':1104,'count':20}")["stored"].AsInt());
            Assert.Equal("存储没有空间接收该物品（检查过滤器/容量上限）", Refused("game_storage_deposit", "{'buildingId':16,'itemId':1001,'count':5}"));
            // itemId 0 clears the filter and puts the box back to Default.
            Write("game_storage_set_filter", "{'buildingId':16,'itemId':0}");
            Assert.Equal("Default 0", box.type + " " + box.grids[1].filter);
            // Undo reverts only the clearing write, the last one made, so the 1104 filter and the
            // Filtered type return.
            Assert.Equal("已撤销：恢复存储 #16 的过滤器", Undo());
            Assert.Equal("Filtered 1104", box.type + " " + box.grids[5].filter);
            Assert.Equal("需要 itemId（0 = 清除过滤器）", Refused("game_storage_set_filter", "{'buildingId':16}"));
            Assert.Equal("建筑 #5 不是存储建筑", Refused("game_storage_set_filter", "{'buildingId':5,'itemId':1104}"));
            Assert.Equal("找不到物品 #4242", Refused("game_storage_set_filter", "{'buildingId':16,'itemId':4242}"));
        }

        [Fact]
        public void StorageSetLimitBansTheTopGridsAndUndoRestoresThem()
        {
            JsonValue d = Write("game_storage_set_limit", "{'buildingId':15,'limit':3}");
            // 27 of the 30 grids are banned, leaving the 3 the limit asks for.
            Assert.Equal("3 30 27", d["limit"].AsInt() + " " + d["slots"].AsInt() + " " + d["bans"].AsInt());
            // Three grids are in use, so nothing more fits.
            Assert.StartsWith("存储没有空间", Refused("game_storage_deposit", "{'buildingId':15,'itemId':1001,'count':1}"));
            Assert.Equal("已撤销：恢复存储 #15 的容量上限", Undo());
            Assert.Equal(0, Box(15).bans);
            // The limit range runs from 0 up to the box's 30 slots.
            Assert.Equal("limit 必须在 0..30 之间", Refused("game_storage_set_limit", "{'buildingId':15,'limit':31}"));
            // A 5 m build area puts box 15 out of range.
            GameMain.mainPlayer.mecha.buildArea = 5f;
            Assert.Equal("建筑 #15 超出机甲建造范围", Refused("game_storage_set_limit", "{'buildingId':15,'limit':1}"));
        }

        [Fact]
        public void StorageMoveMovesBetweenBoxesAndUndoMovesThemBack()
        {
            JsonValue d = Write("game_storage_move", "{'planetId':102,'sourceId':15,'targetId':16,'itemId':1201,'count':120}");
            // The source holds 158 gears, so all 120 requested are moved.
            Assert.Equal("120 120 0", d["requested"].AsInt() + " " + d["moved"].AsInt() + " " + d["remaining"].AsInt());
            Assert.Equal("38 120", Box(15).GetItemCount(1201) + " " + Box(16).GetItemCount(1201));
            Assert.Equal("已撤销：把 120 个 齿轮 移回存储 #15", Undo());
            Assert.Equal("158 0", Box(15).GetItemCount(1201) + " " + Box(16).GetItemCount(1201));
            Assert.Equal("sourceId 和 targetId 不能相同", Refused("game_storage_move", "{'sourceId':15,'targetId':15,'itemId':1201,'count':1}"));
            // The source is checked for the item before the target's room is checked.
            Assert.Equal("源存储里没有物品 铁矿", Refused("game_storage_move", "{'sourceId':15,'targetId':16,'itemId':1001,'count':1}"));
            // The target has 20 usable grids, 2 taken: room for 1800 gears.
            Assert.Equal("目标存储空间不足：可接收 1800，请求 2000", Refused("game_storage_move", "{'sourceId':15,'targetId':16,'itemId':1201,'count':2000}"));
            Assert.Equal("建筑 #17 不是存储建筑", Refused("game_storage_move", "{'sourceId':15,'targetId':17,'itemId':1201,'count':1}"));
        }

        [Fact]
        public void StorageDepositTakesFromTheInventoryAndUndoTakesThemBack()
        {
            JsonValue d = Write("game_storage_deposit", "{'buildingId':15,'itemId':1001,'count':200}");
            // The inventory holds only 137 iron ore, so 137 of the 200 requested are stored.
            Assert.Equal("200 137 0", d["requested"].AsInt() + " " + d["stored"].AsInt() + " " + d["remaining"].AsInt());
            Assert.Equal("0 137", Package(1001) + " " + Box(15).GetItemCount(1001));
            // An undo the inventory cannot take fails, keeps the items in the box and stays for a retry.
            StorageComponent package = GameMain.mainPlayer.package;
            // A zero-capacity package takes nothing back, so the undo fails.
            GameMain.mainPlayer.package = new StorageComponent(0);
            GameToolOutcome failed = Run(_tools, "game_undo_last_write");
            Assert.Equal("背包已满，撤销失败", failed.ErrorMessage);
            Assert.Equal(137, Box(15).GetItemCount(1001));
            // With the real package back, the failed entry is still on the stack and the retry
            // succeeds.
            GameMain.mainPlayer.package = package;
            Assert.Equal("已撤销：从存储 #15 取回 137 个 铁矿", Undo());
            Assert.Equal("137 0", Package(1001) + " " + Box(15).GetItemCount(1001));
            Assert.Equal("背包里没有该物品", Refused("game_storage_deposit", "{'buildingId':15,'itemId':1301,'count':5}"));
            Assert.Equal("count 必须是正整数", Refused("game_storage_deposit", "{'buildingId':15,'itemId':1001}"));
        }

        [Fact]
        public void StorageWithdrawPutsItemsInTheInventoryAndUndoReturnsThem()
        {
            JsonValue d = Write("game_storage_withdraw", "{'buildingId':15,'itemId':1201,'count':120}");
            Assert.Equal("120 0", d["taken"].AsInt() + " " + d["remaining"].AsInt());
            // The inventory's 50 gears become 170, and the box's 158 become 38.
            Assert.Equal("170 38", Package(1201) + " " + Box(15).GetItemCount(1201));
            Assert.Equal("已撤销：把 120 个 齿轮 放回存储 #15", Undo());
            Assert.Equal("50 158", Package(1201) + " " + Box(15).GetItemCount(1201));
            Assert.Equal("存储里没有该物品", Refused("game_storage_withdraw", "{'buildingId':15,'itemId':1104,'count':1}"));
        }

        [Fact]
        public void FeedInputFillsARecipeInputAndUndoTakesItBack()
        {
            JsonValue d = Write("game_feed_input", "{'buildingId':6,'itemId':1104,'count':20}");
            // The input slot held 2, so feeding 20 brings served to 22. The first slot stays at 4.
            Assert.Equal("20 22", d["fed"].AsInt() + " " + d["served"].AsInt());
            Assert.Equal("4,22 44", string.Join(",", Assembler(6).served) + " " + Package(1104));
            Assert.Equal("已撤销：从生产建筑 #6 取回 20 个 铜块", Undo());
            Assert.Equal("4,2 64", string.Join(",", Assembler(6).served) + " " + Package(1104));
            // The refusal names an item the recipe doesn't use.
            Assert.Equal("该配方不需要 铁矿；需要的输入见 recipe.Items", Refused("game_feed_input", "{'buildingId':6,'itemId':1001,'count':5}"));
            Assert.Equal("count 必须在 1..500", Refused("game_feed_input", "{'buildingId':6,'itemId':1104,'count':501}"));
            Assert.Equal("背包里没有该物品", Refused("game_feed_input", "{'buildingId':5,'itemId':1101,'count':5}"));
        }

        [Fact]
        public void TakeOutputEmptiesTheProductsAndCannotBeUndone()
        {
            // This write leaves an undo entry marked as not undoable, as the next two refusals
            // show.
            JsonValue d = Write("game_take_output", "{'buildingId':5}");
            Assert.Equal("12 0 False", d["taken"].AsInt() + " " + d["remaining"].AsInt() + " " + d["undoable"].AsBool());
            Assert.Equal("62 0", Package(1201) + " " + Assembler(5).produced[0]);
            // The first undo reports that the entry can't be undone and removes it. The second
            // finds the stack empty.
            Assert.Equal("最近一次写操作不可撤销：取出建筑 #5 的成品 ×12", Refused("game_undo_last_write"));
            Assert.Equal("没有可撤销的写操作", Refused("game_undo_last_write"));
            Assert.Equal(62, Package(1201));
            Assert.Equal("建筑 #15 不是生产建筑", Refused("game_take_output", "{'buildingId':15}"));
        }

        [Fact]
        public void DropItemThrowsItemsToTheGroundAndCannotBeUndone()
        {
            // itemName is resolved to item 1001. The ten ore go to the player's trash list as one
            // [itemId, count] pair.
            JsonValue d = Write("game_drop_item", "{'itemName':'铁矿','count':10}");
            Assert.Equal("1001 10 10 False", d["itemId"].AsInt() + " " + d["count"].AsInt() + " " + d["requested"].AsInt() + " " + d["undoable"].AsBool());
            Assert.Equal(127, Package(1001));
            Assert.Equal("1001x10", string.Join(",", GameMain.mainPlayer.trash.ConvertAll(t => t[0] + "x" + t[1])));
            Assert.Equal("最近一次写操作不可撤销：丢弃 铁矿 ×10（落在地面，需手动拾回）", Refused("game_undo_last_write"));
            Assert.Equal(127, Package(1001));
            Assert.Equal("背包里没有 电路板", Refused("game_drop_item", "{'itemId':1301}"));
            Assert.Equal("一次最多丢弃 500 个", Refused("game_drop_item", "{'itemId':1001,'count':501}"));
            Assert.Equal("找不到该物品", Refused("game_drop_item", "{'itemName':'沙土'}"));
        }

        [Fact]
        public void CopyBlueprintWritesAFileUnderTheBlueprintFolder()
        {
            // Entity 999 matches no building, so only three are saved. The colon in the name
            // becomes a space in the file name.
            JsonValue d = Write("game_copy_blueprint", "{'planetId':102,'entityIds':[3,4,999,5],'name':'熔炉:组'}");
            Assert.Equal("True DallaTor/熔炉 组.txt 3", d["saved"].AsBool() + " " + d["relPath"].AsString() + " " + d["buildings"].AsInt());
            string path = Path.Combine(GameConfig.blueprintFolder, "DallaTor", "熔炉 组.txt");
            Assert.Equal(path, d["path"].AsString());
            BlueprintData read = BlueprintData.CreateFromFile(path);
            Assert.Equal("2302:1,2302:3,2303:5", string.Join(",", Array.ConvertAll(read.buildings, b => b.itemId + ":" + b.recipeId)));
            // Saving the same name again adds " (2)" instead of overwriting the first file.
            Assert.Equal("熔炉 组 (2).txt", Write("game_copy_blueprint", "{'entityIds':[3],'name':'熔炉:组'}")["fileName"].AsString());
            // After C# and JSON unescaping the dir is a\b/. — the backslash is read as a separator
            // and the trailing "." is dropped, giving a/b.
            Assert.Equal("a/b/x.txt", Write("game_copy_blueprint", "{'entityIds':[3],'name':'x','dir':'a\\\\b/.'}")["relPath"].AsString());
            Assert.True(File.Exists(Path.Combine(GameConfig.blueprintFolder, "a", "b", "x.txt")));
            // Refusals are results that say saved:false; nothing is written and no undo entry is made.
            JsonValue bad = Write("game_copy_blueprint", "{'entityIds':[3],'dir':'../up'}");
            Assert.Equal("False invalid_dir", bad["saved"].AsBool() + " " + bad["error"].AsString());
            // An id list with no existing buildings gives a no_entities result.
            Assert.Equal("no_entities", Write("game_copy_blueprint", "{'entityIds':[999]}")["error"].AsString());
            Assert.False(Directory.Exists(Path.Combine(GameConfig.blueprintFolder, "..", "up")));
            // Even the successful copies above leave no undo entry.
            Assert.False(WriteActionStack.HasUndo);
        }

        [Fact]
        public void TodoWriteSetsTheAiTodoGroupAndLeavesTheUndoStackAlone()
        {
            Write("game_storage_set_limit", "{'buildingId':15,'limit':3}");
            JsonValue d = Write("game_todo_write", "{'todos':[{'content':'造 60 个齿轮','status':'in_progress'},{'content':'铺设传送带','status':'completed'}]}");
            Assert.Equal("2 1 1", d["count"].AsInt() + " " + d["counts"]["inProgress"].AsInt() + " " + d["counts"]["completed"].AsInt());
            Assert.StartsWith("待办已更新：2 条（完成 1）", d["display"].AsString());
            GoalData first = GameMain.data.goalSystem.GetGoalDataById(d["todos"][0]["id"].AsInt());
            GoalData done = GameMain.data.goalSystem.GetGoalDataById(d["todos"][1]["id"].AsInt());
            Assert.Equal("Ongoing Completed", first.stage + " " + done.stage);
            // The same text keeps its id when the list is rewritten.
            JsonValue again = Write("game_todo_write", "{'todos':[{'content':'铺设传送带','status':'completed'}]}");
            Assert.Equal(d["todos"][1]["id"].AsInt(), again["todos"][0]["id"].AsInt());
            Assert.Equal(EGoalStage.Inactive, first.stage);
            // Content is trimmed before the duplicate check, so "a" and " a " clash.
            Assert.Equal("待办内容不能重复：a", Refused("game_todo_write", "{'todos':[{'content':'a'},{'content':' a '}]}"));
            Assert.Equal("已撤销：恢复存储 #15 的容量上限", Undo());
        }
    }

    /// <summary>
    /// The game's in-game UI as the write tools reach it: UIRoot.instance.uiGame with its windows
    /// (closed).
    /// </summary>
    internal static class GameUi
    {
        /// <summary>
        /// Sets the UIRoot singleton, builds a UIGame on a child object and registers it, then
        /// gives every window field it uses a component of its own.
        /// </summary>
        public static UIGame Build()
        {
            GameObject root = new GameObject("UI Root");
            UIRoot.instance = root.AddComponent<UIRoot>();
            GameObject inGame = new GameObject("In Game");
            inGame.transform.SetParent(root.transform, false);
            UIGame game = inGame.AddComponent<UIGame>();
            UIRoot.instance.uiGame = game;
            // Windows with no dedicated type in use are plain ManualBehaviour components.
            game.globemap = Window<UIGlobemap>(game);
            game.inventoryWindow = Window<ManualBehaviour>(game);
            game.techTree = Window<UITechTree>(game);
            game.starmap = Window<UIStarmap>(game);
            game.markerWindow = Window<ManualBehaviour>(game);
            game.mechaWindow = Window<ManualBehaviour>(game);
            game.replicator = Window<UIReplicatorWindow>(game);
            game.statWindow = Window<UIStatisticsWindow>(game);
            game.blueprintBrowser = Window<UIBlueprintBrowser>(game);
            // The view mode is static and outlives the objects, so it is reset here and again in
            // Tear.
            UIGame.viewMode = EViewMode.Normal;
            return game;
        }

        /// <summary>
        /// The object is named after the component type and parented under the UIGame. It is
        /// created inactive, so every window starts closed.
        /// </summary>
        private static T Window<T>(UIGame game) where T : ManualBehaviour
        {
            GameObject go = new GameObject(typeof(T).Name);
            go.transform.SetParent(game.transform, false);
            go.SetActive(false);
            return go.AddComponent<T>();
        }

        /// <summary>
        /// Destroys the whole UI tree through its root and clears the static references, so the
        /// next Build starts with no leftovers.
        /// </summary>
        public static void Tear()
        {
            if (UIRoot.instance != null) UnityEngine.Object.DestroyImmediate(UIRoot.instance.gameObject);
            UIRoot.instance = null;
            UIGame.viewMode = EViewMode.Normal;
        }
    }
}
