/*
 * Runs each read tool against the demo save through the dispatcher and pins the values it returns,
 * so any change to a tool's output shape or arithmetic shows up here. Data gives a tool's data
 * object, and Run gives the full outcome when meta, images or error codes are needed. Column joins
 * one field of each array element with commas. The demo save is reloaded for every test, and the
 * game collection keeps these tests from overlapping with others that share the static game state.
 * Several tests check paging: offset and limit select a window, total counts every match, and
 * nextOffset is offset plus the rows returned whenever rows remain.
 */
using System;
using DallaTor.Common.Json;
using DallaTor.Game;
using DallaTor.Game.Tools;
using Xunit;
using static DallaTor.Tests.Game.Demo;

namespace DallaTor.Tests.Game
{
    /// <summary>Each read tool on the demo save (stubs/Game/demo), through the dispatcher.</summary>
    [Collection("game")]
    public class ReadToolTests
    {
        /// <summary>
        /// xUnit constructs the class once per test, so each test starts from a freshly loaded demo
        /// save.
        /// </summary>
        public ReadToolTests() { Load(); }

        [Fact]
        public void OverviewDescribesSavePlanetAndMode()
        {
            // The demo save's game time renders as 2h00m, and the local planet 102 has its factory
            // loaded.
            JsonValue d = Data("game_get_overview");
            Assert.Equal("演示存档", d["saveName"].AsString());
            Assert.Equal(GameRefs.CurrentSaveKey(), d["saveKey"].AsString());
            Assert.Equal("2h00m", d["gameTimeDisplay"].AsString());
            Assert.Equal("102 天苑四 II True", d["planet"]["id"].AsInt() + " " + d["planet"]["name"].AsString() + " " + d["planet"]["factoryLoaded"].AsBool());
            Assert.Equal("天苑四", d["star"]["name"].AsString());
            Assert.Equal(40.0, d["player"]["location"]["latitude"].AsDouble());
            Assert.Equal("Story", d["mode"]["goalLevel"].AsString());
        }

        [Fact]
        public void PlayerPagesInventoryStacks()
        {
            // With offset 1 and limit 3 over 7 stacks, the result holds stacks two to four and
            // nextOffset 4 (1 + 3), reported in both data and meta.
            GameToolOutcome o = Run(new GameToolDispatcher(Plugin.Log), "game_get_player", "{\"offset\":1,\"limit\":3}");
            JsonValue inv = o.Data["inventory"];
            Assert.Equal(77.5, o.Data["mecha"]["coreEnergyPct"].AsDouble());
            Assert.Equal(25.0, o.Data["mecha"]["shieldPct"].AsDouble());
            Assert.Equal(7, inv["total"].AsInt());
            Assert.Equal("1001,1104,1201", Column(inv["items"], "id"));
            Assert.Equal(37, inv["items"][0]["count"].AsInt());
            Assert.Equal(4, inv["nextOffset"].AsInt());
            Assert.Equal(4, o.Meta["nextOffset"].AsInt());
        }

        [Fact]
        public void PlanetSumsVeinsPagesNodesAndBuildings()
        {
            // planetId 999 matches no planet, and the result reports 102, the local planet.
            // veinOffset 8 with veinLimit 5 over 10 nodes leaves only the last two, ids 9 and 10.
            JsonValue d = Data("game_get_planet", "{\"planetId\":999,\"veins\":\"all\",\"veinOffset\":8,\"veinLimit\":5,\"limit\":3}");
            Assert.Equal(102, d["planetId"].AsInt());
            // Vein totals are grouped by type, each with its summed amount and its node count.
            Assert.Equal("Iron:200330:4,Stone:155500:2,Copper:91900:3,Coal:41000:1",
                string.Join(",", Array.ConvertAll(new[] { 0, 1, 2, 3 }, i => d["veins"][i]["type"].AsString() + ":" + d["veins"][i]["amount"].AsLong() + ":" + d["veins"][i]["count"].AsInt())));
            Assert.Equal("1,2,3,4,5", Column(d["veinGroups"], "groupIndex"));
            Assert.Equal(100430, d["veinGroups"][1]["amount"].AsLong());
            Assert.Equal("9,10", Column(d["veinNodes"]["items"], "id"));
            Assert.Equal(10, d["veinNodes"]["total"].AsInt());
            // limit 3 from offset 0 over 12 buildings gives three rows and nextOffset 3.
            Assert.Equal(12, d["buildings"]["total"].AsInt());
            Assert.Equal("2001,2011,2101", Column(d["buildings"]["items"], "id"));
            Assert.Equal(3, d["buildings"]["nextOffset"].AsInt());
            // Planet 101 has no loaded factory, so node detail is refused with a reason, but the
            // per-type totals are still reported.
            JsonValue remote = Data("game_get_planet", "{\"planetId\":101,\"veins\":\"nodes\"}");
            Assert.Equal("factory_not_loaded", remote["veinNodesReason"].AsString());
            Assert.Equal("Iron:175000,Silicium:42000", remote["veins"][0]["type"].AsString() + ":" + remote["veins"][0]["amount"].AsLong() + "," + remote["veins"][1]["type"].AsString() + ":" + remote["veins"][1]["amount"].AsLong());
            // Called directly, without the dispatcher, Start rejects an unknown veins mode with
            // ArgumentException; through the dispatcher, a similar value gives invalid_args.
            Assert.Throws<ArgumentException>(() => new PlanetTool().Start(JsonValue.Parse("{\"veins\":\"some\"}")));
        }

        [Fact]
        public void PlanetsShowObservationFactoriesAndPower()
        {
            // Of five planets, four are observed and two have factories. The list is ordered by
            // id, so index 1 is planet 102, index 3 is 201 and index 4 is 202.
            JsonValue d = Data("game_get_planets");
            Assert.Equal("5 4 2", d["planetCount"].AsInt() + " " + d["observedCount"].AsInt() + " " + d["factoryCount"].AsInt());
            Assert.Equal("101,102,103,201,202", Column(d["planets"], "id"));
            JsonValue local = d["planets"][1], remote = d["planets"][3], hidden = d["planets"][4];
            Assert.Equal(22, local["buildingCount"].AsInt());
            Assert.Equal(96.6, local["power"]["satisfactionPct"].AsDouble());
            Assert.Equal("1001,1002,1005,1006", Column(local["veins"], "productId"));
            Assert.True(remote["observed"].AsBool());
            Assert.Equal(3, remote["requiredObserveLevel"].AsInt());
            Assert.Equal(2, remote["buildingCount"].AsInt());
            // Planet 202 is not observed, so its veins are hidden.
            Assert.True(hidden["veinsHidden"].AsBool());
            Assert.False(hidden["observed"].AsBool());
        }

        [Fact]
        public void PowerSumsNetworks()
        {
            // Totals across the local planet's power networks; each network keeps its own
            // satisfaction, here 100 and 50.
            JsonValue d = Data("game_get_power");
            Assert.Equal(4002.0, d["demandKw"].AsDouble());
            Assert.Equal(96.6, d["satisfactionPct"].AsDouble());
            Assert.Equal(30.0, d["storedKwh"].AsDouble());
            Assert.Equal("100,50", Column(d["nets"], "satisfactionPct"));
            Assert.Equal("3 8 1", d["generatorCount"].AsInt() + " " + d["consumerCount"].AsInt() + " " + d["accumulatorCount"].AsInt());
            // A planet whose factory is not loaded reports factoryLoaded false, while planet 201
            // reports figures from its own networks.
            Assert.False(Data("game_get_power", "{\"planetId\":101}")["factoryLoaded"].AsBool());
            Assert.Equal(100.0, Data("game_get_power", "{\"planetId\":201}")["satisfactionPct"].AsDouble());
        }

        [Fact]
        public void ResearchShowsCurrentTechQueueAndCounts()
        {
            // The current tech is a quarter done, three techs are queued, and two of the five
            // techs are unlocked.
            JsonValue d = Data("game_get_research");
            Assert.Equal("电磁矩阵", d["current"]["name"].AsString());
            Assert.Equal(25.0, d["current"]["progressPct"].AsDouble());
            Assert.Equal("1002,1101,1201", Column(d["queue"], "id"));
            Assert.Equal("2 5 2", d["unlockedCount"].AsInt() + " " + d["totalTechs"].AsInt() + " " + d["techSpeed"].AsInt());
        }

        [Fact]
        public void ProductionReadsThePlanetsOwnStatistics()
        {
            // basis stats means the figures come from the planet's production statistics; item
            // 1101 heads the list with a net of −30 per minute.
            JsonValue d = Data("game_get_production");
            Assert.Equal("stats", d["basis"].AsString());
            Assert.Equal("1101,1104,1002,1201,1001", Column(d["items"], "id"));
            Assert.Equal(-30, d["items"][0]["netPerMin"].AsInt());
            Assert.Equal(47.9, d["items"][0]["minutesOfStock"].AsDouble());
            Assert.Equal("1 4", d["shortageCount"].AsInt() + " " + d["surplusCount"].AsInt());
            // A name filter keeps only the matching items, here two of the five.
            Assert.Equal("1104,1002", Column(Data("game_get_production", "{\"itemFilter\":\"铜\"}")["items"], "id"));
            // offset 2 and limit 2 over five items give the third and fourth items and nextOffset
            // 4.
            GameToolOutcome page = Run(new GameToolDispatcher(Plugin.Log), "game_get_production", "{\"offset\":2,\"limit\":2}");
            Assert.Equal("1002,1201 4", Column(page.Data["items"], "id") + " " + page.Meta["nextOffset"].AsInt());
            // Planet 201's statistics list only item 1004, with its stored count.
            JsonValue remote = Data("game_get_production", "{\"planetId\":201}");
            Assert.Equal("1004", Column(remote["items"], "id"));
            Assert.Equal(275, remote["items"][0]["stored"].AsInt());
            // Planet 101's statistics are flagged statsPending rather than reported as empty.
            Assert.True(Data("game_get_production", "{\"planetId\":101}")["statsPending"].AsBool());
        }

        [Fact]
        public void ProgressDerivesStageAndRecentMilestones()
        {
            // The stage is derived from what the save has reached; recent milestones are listed
            // newest first, so 2 comes before 1.
            JsonValue d = Data("game_get_progress");
            Assert.Equal("planetary_logistics", d["stage"].AsString());
            Assert.True(d["signals"]["marker"].AsBool());
            Assert.Equal("2 2 2", d["unlockedTechs"].AsInt() + " " + d["tutorials"].AsInt() + " " + d["milestoneCount"].AsInt());
            Assert.Equal("2,1", Column(d["recentMilestones"], "id"));
            Assert.Equal("自动化生产", d["recentMilestones"][0]["name"].AsString());
        }

        [Fact]
        public void LogisticsAggregatesRemoteSupplyAndDemand()
        {
            // Without a filter both stations match, and the items list sums supply and demand per
            // item across them.
            JsonValue d = Data("game_get_logistics");
            Assert.Equal("2 2", d["totalStations"].AsInt() + " " + d["matchedStations"].AsInt());
            Assert.Equal("1004:4800:0,1101:0:9800", d["items"][0]["itemId"].AsInt() + ":" + d["items"][0]["supply"].AsLong() + ":" + d["items"][0]["demand"].AsLong()
                + "," + d["items"][1]["itemId"].AsInt() + ":" + d["items"][1]["supply"].AsLong() + ":" + d["items"][1]["demand"].AsLong());
            // A filter leaves totalStations at 2 but matchedStations at 1, and only the matching
            // station is listed.
            JsonValue ti = Data("game_get_logistics", "{\"itemFilter\":\"钛\"}");
            Assert.Equal("2 1", ti["totalStations"].AsInt() + " " + ti["matchedStations"].AsInt());
            Assert.Equal("201 12 3", ti["stations"][0]["planetId"].AsInt() + " " + ti["stations"][0]["warperCount"].AsInt() + " " + ti["stations"][0]["idleShipCount"].AsInt());
            // offset 1 with limit 1 gives the second station, the one on planet 201.
            Assert.Equal("201", Column(Data("game_get_logistics", "{\"offset\":1,\"limit\":1}")["stations"], "planetId"));
            // Restricted to planet 102 there is one station; inTransit is reported per slot and
            // can be negative.
            JsonValue local = Data("game_get_logistics", "{\"planetId\":102}")["stations"];
            Assert.Equal(1, local.Count);
            Assert.Equal("1200:-40,300:100,0:0", string.Join(",", Array.ConvertAll(new[] { 0, 1, 2 }, i => local[0]["items"][i]["count"].AsInt() + ":" + local[0]["items"][i]["inTransit"].AsInt())));
        }

        [Fact]
        public void EntityReadsEachComponentKind()
        {
            // A single entityId returns the entity object directly; the assembler section gives
            // recipe, rate, slot counts and a status.
            JsonValue asm = Data("game_get_entity", "{\"entityId\":5}");
            Assert.Equal("制造台 Mk.I assembler 齿轮", asm["protoName"].AsString() + " " + asm["category"].AsString() + " " + asm["assembler"]["recipeName"].AsString());
            Assert.Equal(45.0, asm["assembler"]["craftsPerMin"].AsDouble());
            Assert.Equal("6 12 working", asm["assembler"]["inputs"][0]["count"].AsInt() + " " + asm["assembler"]["outputs"][0]["count"].AsInt() + " " + asm["assembler"]["status"].AsString());
            Assert.Equal(4500, asm["components"]["power_consumer"]["fields"]["requiredEnergy"].AsInt());
            // entityIds returns an entities array in the requested order, one entry per id, and
            // fields all adds every component's fields.
            JsonValue all = Data("game_get_entity", "{\"entityIds\":[6,4,1,7,11,15,17,22,19],\"fields\":\"all\"}")["entities"];
            // Entity 6 runs at 50 percent power and reports no_power; entity 4 reports
            // missing_input.
            Assert.Equal("no_power 50", all[0]["assembler"]["status"].AsString() + " " + all[0]["assembler"]["powerSatisfactionPct"].AsDouble());
            Assert.Equal("missing_input", all[1]["assembler"]["status"].AsString());
            Assert.Equal("1001 2 99900", all[2]["miner"]["productId"].AsInt() + " " + all[2]["miner"]["veinCount"].AsInt() + " " + all[2]["miner"]["totalVeinAmount"].AsLong());
            Assert.Equal("电弧熔炉>传送带", all[3]["inserter"]["pickTargetName"].AsString() + ">" + all[3]["inserter"]["insertTargetName"].AsString());
            // The belt reports its path, its neighbours and the cargo on its path.
            JsonValue belt = all[4]["belt"];
            Assert.Equal("1 4 2 3", belt["pathId"].AsInt() + " " + belt["outputId"].AsInt() + " " + belt["backInputId"].AsInt() + " " + belt["pathCargoCount"].AsInt());
            Assert.Equal("1101:4", belt["cargoItems"][0]["itemId"].AsInt() + ":" + belt["cargoItems"][0]["count"].AsInt());
            Assert.Equal("30 195 1201:158,1101:37", all[5]["storage"]["slots"].AsInt() + " " + all[5]["storage"]["totalCount"].AsInt() + " "
                + all[5]["storage"]["items"][0]["itemId"].AsInt() + ":" + all[5]["storage"]["items"][0]["count"].AsInt() + "," + all[5]["storage"]["items"][1]["itemId"].AsInt() + ":" + all[5]["storage"]["items"][1]["count"].AsInt());
            Assert.Equal("1101,1201,1002", Column(all[6]["station"]["storage"], "itemId"));
            Assert.Equal("True 1002", all[7]["components"]["lab"]["fields"]["researchMode"].AsBool() + " " + all[7]["components"]["lab"]["fields"]["techId"].AsInt());
            Assert.Equal(2160.0, all[8]["power"]["genKw"].AsDouble());
        }

        [Fact]
        public void EntityReportsMissingSlotsAndUnloadedFactories()
        {
            // entityIds may also be a comma-separated string; id 9 is reported as empty_slot and
            // id 99 as not_found.
            JsonValue batch = Data("game_get_entity", "{\"entityIds\":\"9,99\"}")["entities"];
            Assert.Equal("empty_slot,not_found", Column(batch, "reason"));
            Assert.Equal("factory_not_loaded", Data("game_get_entity", "{\"planetId\":101,\"entityId\":1}")["reason"].AsString());
            // expectProtoId 2103 against an entity whose protoId is 2104 still returns the entity,
            // flagged stale.
            JsonValue remote = Data("game_get_entity", "{\"planetId\":201,\"entityId\":2,\"expectProtoId\":2103}");
            Assert.Equal("2104 True", remote["protoId"].AsInt() + " " + remote["stale"].AsBool());
            // A call with neither entityId nor entityIds is invalid_args.
            GameToolOutcome bad = Run(new GameToolDispatcher(Plugin.Log), "game_get_entity", "{}");
            Assert.Equal("invalid_args", bad.ErrorCode);
        }

        [Fact]
        public void EntitiesFilterAndPage()
        {
            // offset 18 and limit 3 over 22 entities give three rows and nextOffset 21 (18 + 3),
            // with one row left after the page.
            GameToolOutcome page = Run(new GameToolDispatcher(Plugin.Log), "game_get_entities", "{\"offset\":18,\"limit\":3}");
            Assert.Equal("22 20,21,22", page.Data["total"].AsInt() + " " + Column(page.Data["rows"], "id"));
            Assert.Equal(21, page.Meta["nextOffset"].AsInt());
            // Filters by exact proto id, and on the next line by part of the proto name.
            Assert.Equal("10,11,12,13", Column(Data("game_get_entities", "{\"protoId\":2001}")["rows"], "id"));
            Assert.Equal("3,4", Column(Data("game_get_entities", "{\"protoName\":\"熔炉\"}")["rows"], "id"));
            JsonValue byRecipe = Data("game_get_entities", "{\"recipeId\":5}")["rows"];
            Assert.Equal("5 齿轮", byRecipe[0]["id"].AsInt() + " " + byRecipe[0]["recipeName"].AsString());
            Assert.Equal(1, byRecipe.Count);
            // Planet 103 gives available false instead of rows.
            Assert.False(Data("game_get_entities", "{\"planetId\":103}")["available"].AsBool());
        }

        [Fact]
        public void AnalyzeAreaCountsPlanetOrRadius()
        {
            // all covers the whole planet: 22 buildings, 8 of them drawing power and 4 of them
            // belts, for 4002 kW in total, the same demand the power tool reports.
            JsonValue all = Data("game_analyze_area", "{\"all\":true}");
            Assert.Equal("22 8 4", all["totals"]["buildings"].AsInt() + " " + all["totals"]["powerConsumers"].AsInt() + " " + all["totals"]["belts"].AsInt());
            Assert.Equal(4002.0, all["totals"]["powerKw"].AsDouble());
            Assert.Equal("1,2", Column(all["powerNetworks"], "id"));
            // Centred on entity 5 with radius 5, four entities are found; categories counts them
            // by kind, and byRecipe sums each recipe's buildings, installed rate and power.
            JsonValue near = Data("game_analyze_area", "{\"entityId\":5,\"radius\":5,\"includeEntities\":true}");
            Assert.Equal("entity", near["area"]["centerSource"].AsString());
            Assert.Equal("5,8,13,14", Column(near["entities"], "id"));
            Assert.Equal("{\"assembler\":1,\"belt\":1,\"inserter\":2}", near["categories"].ToJson());
            Assert.Equal("5 1 45 270", near["byRecipe"][0]["recipeId"].AsInt() + " " + near["byRecipe"][0]["buildings"].AsInt() + " "
                + near["byRecipe"][0]["installedCraftsPerMin"].AsDouble() + " " + near["byRecipe"][0]["powerKw"].AsDouble());
        }

        [Fact]
        public void RenderLayoutDrawsAroundTheCentre()
        {
            // Radius 10 spans 20 units, so with cellSize 2 the grid is 10 by 10 cells; the centre
            // entity is the M in row 4.
            JsonValue d = Data("game_render_layout", "{\"entityId\":5,\"radius\":10,\"cellSize\":2}");
            Assert.Equal("10 10", d["width"].AsInt() + " " + d["height"].AsInt());
            Assert.Equal('M', d["grid"][4].AsString()[5]);
            Assert.Equal("entity", d["origin"]["centerSource"].AsString());
            Assert.Contains("{\"char\":\"=\",\"kind\":\"传送带\",\"count\":", d["legend"].ToJson());
            // Without arguments the grid is 40 rows high.
            Assert.Equal(40, Data("game_render_layout")["height"].AsInt());
            // A large radius with the default cell fits the whole diameter in both directions.
            JsonValue wide = Data("game_render_layout", "{\"radius\":200}");
            Assert.Equal("40 40 10", wide["width"].AsInt() + " " + wide["height"].AsInt() + " " + wide["cellSize"].AsDouble());
        }

        [Fact]
        public void TraceLineFollowsInsertersAndBeltsByEntity()
        {
            // From entity 3 the trace walks belts 10 to 13 into assembler 5 and on to 15, with
            // depth counting the steps from the start.
            JsonValue d = Data("game_trace_line", "{\"entityId\":3}");
            Assert.Equal("3,10,11,12,13,5,15", Column(d["nodes"], "id"));
            Assert.Equal("0,1,2,3,4,5,6", Column(d["nodes"], "depth"));
            Assert.Contains("{\"from\":10,\"to\":11,\"kind\":\"belt\"}", d["edges"].ToJson());
            Assert.Contains("{\"from\":13,\"to\":5,\"kind\":\"inserter\"}", d["edges"].ToJson());
            // depth 2 keeps depths 0 to 2, which is three nodes; maxNodes 2 stops early and sets
            // truncated; an unknown entity gives available false.
            Assert.Equal(3, Data("game_trace_line", "{\"entityId\":3,\"depth\":2}")["nodeCount"].AsInt());
            Assert.True(Data("game_trace_line", "{\"entityId\":3,\"maxNodes\":2}")["truncated"].AsBool());
            Assert.False(Data("game_trace_line", "{\"entityId\":9000}")["available"].AsBool());
        }

        [Fact]
        public void CaptureViewReturnsAnAnnotatedJpegAndRestoresTheCamera()
        {
            UnityEngine.Vector3 before = GameCamera.main.transform.position;
            // The image comes back base64-encoded in Image, at the requested size.
            GameToolOutcome o = Run(new GameToolDispatcher(Plugin.Log), "game_capture_view", "{\"width\":320,\"height\":180}");
            byte[] jpeg = Convert.FromBase64String(o.Image["data"].AsString());
            Assert.Equal("image/jpeg 320 180", o.Image["mimeType"].AsString() + " " + o.Image["width"].AsInt() + " " + o.Image["height"].AsInt());
            // FF D8 is the JPEG start-of-image marker.
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, new[] { jpeg[0], jpeg[1] });
            // bytes in Data equals the length of the decoded image.
            Assert.Equal(jpeg.Length, o.Data["bytes"].AsInt());
            Assert.Contains(",11,", "," + Column(o.Data["visibleEntities"], "id") + ",");
            // The legend follows the visible entities, starting with the same id.
            Assert.Equal(o.Data["legend"][0]["id"].AsInt(), o.Data["visibleEntities"][0]["id"].AsInt());
            UnityEngine.Texture2D decoded = new UnityEngine.Texture2D(2, 2);
            // Unity's LoadImage accepts the bytes and reads back the requested width.
            Assert.True(decoded.LoadImage(jpeg));
            Assert.Equal(320, decoded.width);
            // topdown over entity 22 centres the camera on that entity at height 60.
            JsonValue top = Data("game_capture_view", "{\"width\":64,\"height\":64,\"view\":\"topdown\",\"entityId\":22}");
            Assert.Equal("entity 60", top["camera"]["centerSource"].AsString() + " " + top["camera"]["height"].AsDouble());
            // After both captures, the camera is back where it started.
            Assert.Equal(before, GameCamera.main.transform.position);
        }

        [Fact]
        public void TodoToolsListTemplatesAndStoredGoals()
        {
            // Templates carry their parameters as an array; the stored list holds one goal, at 24
            // of 60.
            JsonValue t = Data("game_todo_templates");
            Assert.Equal("101,102,201", Column(t["templates"], "id"));
            Assert.Equal("[1201,60]", t["templates"][0]["params"].ToJson());
            JsonValue goals = Data("game_todo_list")["goals"];
            Assert.Equal("910001 造 60 个齿轮 24/60", goals[0]["goalId"].AsInt() + " " + goals[0]["title"].AsString() + " " + goals[0]["current"].AsLong() + "/" + goals[0]["target"].AsLong());
            Assert.Equal(1, goals.Count);
        }

        [Fact]
        public void TetherListShowsTargets()
        {
            PlanetData planet = GameMain.localPlanet;
            // Tethers building 17 on the local planet first, so the list has an item to show.
            Assert.True(GameTether.AddBuilding(planet.factory, planet, 17, out string error), error);
            JsonValue d = Data("game_tether_list");
            Assert.True(d["active"].AsBool());
            Assert.Equal("{\"kind\":\"building\",\"targetId\":17,\"planetId\":102,\"name\":\"行星内物流运输站\"}", d["items"][0].ToJson());
        }

        [Fact]
        public void ExportPrototypesPagesATable()
        {
            // offset 22 and limit 2 over 25 items give ids 2302 and 2303, done false, and
            // nextOffset 24 with one row remaining.
            GameToolOutcome items = Run(new GameToolDispatcher(Plugin.Log), "game_export_prototypes", "{\"set\":\"items\",\"offset\":22,\"limit\":2}");
            Assert.Equal("25 False 24", items.Data["total"].AsInt() + " " + items.Data["done"].AsBool() + " " + items.Meta["nextOffset"].AsInt());
            Assert.Equal("2302,2303", Column(items.Data["rows"], "id"));
            Assert.Equal(7500, items.Data["rows"][1]["building"]["assemblerSpeed"].AsInt());
            // From offset 4 with the default limit, the last two recipes come back and done is
            // true.
            JsonValue recipes = Data("game_export_prototypes", "{\"set\":\"recipes\",\"offset\":4}");
            Assert.Equal("50,9", Column(recipes["rows"], "id"));
            Assert.Equal("[{\"id\":1101,\"count\":2},{\"id\":1104,\"count\":1}]", recipes["rows"][0]["inputs"].ToJson());
            Assert.True(recipes["done"].AsBool());
            // A tech row lists its prerequisite techs and the recipes it unlocks.
            JsonValue tech = Data("game_export_prototypes", "{\"set\":\"techs\",\"offset\":2,\"limit\":1}")["rows"][0];
            Assert.Equal("1002 [1001] [9,50]", tech["id"].AsInt() + " " + tech["preTechs"].ToJson() + " " + tech["unlockRecipes"].ToJson());
            // Only known sets are accepted; planets gives invalid_args.
            Assert.Equal("invalid_args", Run(new GameToolDispatcher(Plugin.Log), "game_export_prototypes", "{\"set\":\"planets\"}").ErrorCode);
        }

        [Fact]
        public void ExportTextJoinsProtoTextsTutorialsAndGlossary()
        {
            // Offset 2 of 16 rows with limit 300 returns the remaining 14, so done is true; the
            // rows run tutorials, milestones, goals, prompt, achievement, journal, then glossary.
            JsonValue d = Data("game_export_text", "{\"offset\":2,\"limit\":300}");
            Assert.Equal(16, d["total"].AsInt());
            Assert.Equal("tutorial,tutorial,milestone,milestone,milestone,goal,goal,goal,goal,prompt,achievement,journal,glossary,glossary", Column(d["rows"], "kind"));
            JsonValue rows = d["rows"];
            Assert.Equal("移动与视角|用鼠标右键点击地面，机甲会走过去。\n按住鼠标中键拖动可以旋转视角。", rows[0]["title"].AsString() + "|" + rows[0]["body"].AsString());
            // A milestone body joins two texts with a newline.
            Assert.Equal("熔炼出了第一块铁块。\n生产 1 个铁块", rows[2]["body"].AsString());
            // A key placeholder that cannot be resolved stays in the body and sets unresolvedKeys.
            Assert.Equal("按 [按键] 打开建造菜单，选择要放置的建筑。 True", rows[9]["body"].AsString() + " " + rows[9]["unresolvedKeys"].AsBool());
            Assert.Equal("累计生产 1000 个铁块", rows[10]["body"].AsString());
            // Glossary rows use their term as the id.
            Assert.Equal("戴森球(字典)|围绕恒星建造的巨型结构，用来收集恒星的能量。", rows[12]["id"].AsString() + "|" + rows[12]["body"].AsString());
            Assert.True(d["done"].AsBool());
        }
    }
}
