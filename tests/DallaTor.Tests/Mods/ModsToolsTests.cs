/*
 * Tests the mods_* tools through the dispatcher. They list enabled plug-ins, page and read their
 * BepInEx config entries, set a config value, and list public static methods. They also create and
 * delete AI bridge files. Each write they make is undone by game_undo_last_write. Every test
 * starts from Fresh with the stockpile, probe and self plug-ins loaded.
 */
using System.IO;
using System.Linq;
using DallaTor.Common.Json;
using DallaTor.Common.Protocol;
using DallaTor.Game.Tools;
using ExampleMod;
using Xunit;

namespace DallaTor.Tests.Mods
{
    /// <summary>
    /// SelfPlugin is loaded so that mods_list's exclusion of ModBridge.SelfGuid has something to
    /// exclude.
    /// </summary>
    [BepInEx.BepInPlugin("dallator", "DallaTor", "1.0.0")]
    public class SelfPlugin : BepInEx.BaseUnityPlugin { }

    /// <summary>The mods_* tools: inspect other plug-ins, change their config, author adapters.</summary>
    [Collection("Mods")]
    public class ModsToolsTests
    {
        private const string Guid = StockpilePlugin.Guid;
        private readonly ModsHost _host;

        public ModsToolsTests(ModsHost host)
        {
            _host = host;
            host.Fresh(typeof(StockpilePlugin), typeof(ProbePlugin), typeof(SelfPlugin));
        }

        /// <summary>
        /// Runs a tool, fails the test with the tool name and error if it did not succeed, and
        /// otherwise returns its data.
        /// </summary>
        private JsonValue Ok(string tool, string args = "{}")
        {
            GameToolOutcome o = _host.Run(tool, args);
            Assert.True(o.Ok, tool + ": " + o.ErrorMessage);
            return o.Data;
        }

        /// <summary>
        /// Reads the mod's .cfg, named after its guid in the config folder, to see what
        /// mods_config_set put on disk.
        /// </summary>
        private string Cfg() { return File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, Guid + ".cfg")); }

        [Fact]
        public void ModsListShowsOnlyEnabledModsOtherThanItself()
        {
            // With only the host's own plug-in enabled, mods_list reports an error rather than an
            // empty list.
            _host.Enable(ModBridge.SelfGuid);
            GameToolOutcome none = _host.Run("mods_list");
            Assert.False(none.Ok);
            Assert.StartsWith("没有启用任何其他 mod", none.ErrorMessage);

            _host.Enable(Guid);
            JsonValue list = Ok("mods_list");
            Assert.Equal(1, list["count"].AsInt());
            JsonValue mod = list["mods"][0];
            // The full entry: 3 config entries, no load failure, and the bundled adapter with 2
            // tools.
            Assert.Equal("{'guid':'example.stockpile','id':'example_stockpile','name':'Stockpile','version':'1.2.0','assembly':'ExampleMod','configCount':3,'loadFailed':false,'adapter':'bundled','adapterTools':2}".Replace('\'', '"'), mod.ToJson());
        }

        [Fact]
        public void ModsConfigListPagesAndGetReadsOneEntry()
        {
            _host.Enable(Guid);
            // The guid and section match regardless of case. With limit 1, only the first of
            // General's 2 entries is returned and truncated is true.
            JsonValue general = Ok("mods_config_list", "{'guid':'EXAMPLE.STOCKPILE','section':'general','limit':1}");
            Assert.Equal(2, general["total"].AsInt());
            Assert.True(general["truncated"].AsBool());
            Assert.Equal("{'section':'General','key':'Announce','type':'Boolean','value':true,'default':true,'description':'Log every change of the stockpile'}".Replace('\'', '"'), general["entries"][0].ToJson());
            // Without a section, all 3 entries from General and Display are returned.
            Assert.Equal(3, Ok("mods_config_list", "{'guid':'example.stockpile'}")["entries"].Count);

            // A key alone finds Unit in the Display section, and "unit" matches regardless of
            // case.
            JsonValue unit = Ok("mods_config_get", "{'guid':'example.stockpile','key':'unit'}");
            Assert.Equal("Display", unit["section"].AsString());
            Assert.Equal("pcs", unit["value"].AsString());
            Assert.Equal(Guid, unit["guid"].AsString());
            // Naming the wrong section fails even though the key exists in another section.
            Assert.False(_host.Run("mods_config_get", "{'guid':'example.stockpile','section':'General','key':'Unit'}").Ok);
        }

        [Fact]
        public void ModsConfigSetChangesTheCfgAndUndoRestoresIt()
        {
            _host.Enable(Guid);
            // mods_config_set is a write tool, so it goes through the write gate and records an
            // undo entry.
            Assert.True(Protocol.IsWriteTool("mods_config_set"));
            JsonValue set = Ok("mods_config_set", "{'guid':'example.stockpile','section':'General','key':'MaxPerCall','value':5}");
            Assert.True(set["changed"].AsBool());
            Assert.Equal(100, set["old"].AsInt());
            Assert.Equal(5, set["value"].AsInt());
            Assert.Contains("MaxPerCall = 5", Cfg());
            // With MaxPerCall at 5, adding 6 fails. After undo restores 100 the same add succeeds,
            // so the mod reads the current config value.
            Assert.False(_host.Run("mod_example_stockpile_add", "{'item':'tin','amount':6,'grade':'normal'}").Ok);

            Ok("game_undo_last_write");
            Assert.Contains("MaxPerCall = 100", Cfg());
            Assert.True(_host.Run("mod_example_stockpile_add", "{'item':'tin','amount':6,'grade':'normal'}").Ok);

            // The same value writes nothing; a value of the wrong type is refused.
            Assert.False(Ok("mods_config_set", "{'guid':'example.stockpile','key':'Unit','value':'pcs'}")["changed"].AsBool());
            // "maybe" cannot become a Boolean, so the call is refused and the file keeps its old
            // value.
            Assert.False(_host.Run("mods_config_set", "{'guid':'example.stockpile','key':'Announce','value':'maybe'}").Ok);
            Assert.Contains("Announce = true", Cfg());
        }

        [Fact]
        public void ModsApiListShowsTheCallablePublicStaticMethods()
        {
            _host.Enable(Guid);
            JsonValue api = Ok("mods_api_list", "{'guid':'example.stockpile'}");
            // Each method entry lists its type, its parameters as type and name, and its return
            // type by short name.
            JsonValue add = api["methods"].Items.Single(m => m["method"].AsString() == "Add");
            Assert.Equal("{'type':'ExampleMod.StockpileApi','method':'Add','parameters':['String item','Int32 amount','Grade grade'],'returns':'Int64'}".Replace('\'', '"'), add.ToJson());
            Assert.Equal(new[] { "Count", "Add", "Remove" }, api["methods"].Items.Select(m => m["method"].AsString()));
            // There are 3 config hints, matching the mod's 3 config entries.
            Assert.Equal(3, api["configHints"].Count);
            Assert.False(api["truncated"].AsBool());
        }

        [Fact]
        public void ModsAdapterCreateWritesAnAiBridgeFileThatUndoRemoves()
        {
            _host.Enable(Guid);
            string take = "{'guid':'example.stockpile','tools':[{'name':'Take Back','risk':0,'timeoutMs':99999,"
                + "'parameters':{'properties':{'item':{'type':'str'},'amount':{'type':'int'},'grade':{'type':'string'}}},"
                + "'invoke':{'type':'ExampleMod.StockpileApi','method':'Remove','args':['$item','${amount}',{'arg':'grade'}]},"
                + "'undo':{'type':'ExampleMod.StockpileApi','method':'Add','args':['$item','$amount','$grade']}}]}";
            JsonValue created = Ok("mods_adapter_create", take);
            // Tool names are normalised, so "Take Back" becomes "take_back".
            Assert.Equal("[\"take_back\"]", created["tools"].ToJson());

            JsonValue file = JsonValue.Parse(File.ReadAllText(_host.BridgeFile(Guid)));
            Assert.Equal("ai", file["source"].AsString());
            // The version is pinned exactly to the loaded plug-in's 1.2.0, so an update to the
            // plug-in turns the file into a version mismatch.
            Assert.Equal("==1.2.0", file["pluginVersion"].AsString());
            Assert.Equal(2, file["tools"][0]["risk"].AsInt());
            // The requested risk 0 is raised to 2, and timeoutMs 99999 is cut to 30000.
            Assert.Equal(30000, file["tools"][0]["timeoutMs"].AsInt());
            // '${amount}' is stored in the object form {'arg':'amount'}.
            Assert.Equal("{'arg':'amount'}".Replace('\'', '"'), file["tools"][0]["invoke"]["args"][1].ToJson());
            Assert.Equal("ai", Ok("mods_list")["mods"][0]["adapter"].AsString());
            Assert.True(Protocol.IsWriteTool("mod_example_stockpile_take_back"));
            // Undoing the creation deletes the file, and the tool stops being a write tool.
            Ok("game_undo_last_write");
            Assert.False(File.Exists(_host.BridgeFile(Guid)));
            Assert.False(Protocol.IsWriteTool("mod_example_stockpile_take_back"));

            Ok("mods_adapter_create", take);
            StockpileApi.Add("lead", 2, Grade.Normal);
            // Removing the 2 lead leaves 0, and the undo then runs the declared Add, putting 2
            // back.
            Assert.Equal(0, Ok("mod_example_stockpile_take_back", "{'item':'lead','amount':2,'grade':'normal'}")["result"].AsLong());
            Ok("game_undo_last_write");
            Assert.Equal(2, StockpileApi.Count("lead"));

            // Overwriting needs replace; undoing it brings the previous file back.
            Assert.False(_host.Run("mods_adapter_create", take).Ok);
            // With replace true, the existing file can be overwritten, and "Return" becomes the
            // tool "return".
            Ok("mods_adapter_create", take.Replace("{'guid'", "{'replace':true,'guid'").Replace("Take Back", "Return"));
            Assert.Contains("return", File.ReadAllText(_host.BridgeFile(Guid)));
            Ok("game_undo_last_write");
            Assert.Contains("take_back", File.ReadAllText(_host.BridgeFile(Guid)));
        }

        [Fact]
        public void ModsAdapterCreateRefusesToolsItCannotBindOrUndo()
        {
            _host.Enable(Guid);
            string noUndo = "{'guid':'example.stockpile','tools':[{'name':'x','invoke':{'type':'ExampleMod.StockpileApi','method':'Count','args':['$item']}}]}";
            // A tool created through mods_adapter_create must declare undo.
            Assert.Contains("必须声明 undo", _host.Run("mods_adapter_create", noUndo).ErrorMessage);
            string wrongArity = "{'guid':'example.stockpile','tools':[{'name':'x','invoke':{'type':'ExampleMod.StockpileApi','method':'Count','args':[]},"
                + "'undo':{'type':'ExampleMod.StockpileApi','method':'Count','args':['$item']}}]}";
            // Count is called with no arguments, and no public static Count takes none, so binding
            // fails.
            Assert.Contains("找不到公开静态方法", _host.Run("mods_adapter_create", wrongArity).ErrorMessage);
            string taken = noUndo.Replace("'x'", "'add'").Replace("}}]}", "},'undo':{'type':'ExampleMod.StockpileApi','method':'Count','args':['$item']}}]}");
            // The name "add" is refused as a duplicate because the add tool name is already in
            // use.
            Assert.Contains("工具名重复", _host.Run("mods_adapter_create", taken).ErrorMessage);
            // None of the refused requests leaves a bridge file behind.
            Assert.False(File.Exists(_host.BridgeFile(Guid)));
        }

        [Fact]
        public void ModsAdapterDeleteRemovesTheFileAndUndoRestoresIt()
        {
            _host.Enable(Guid);
            // Deleting fails while there is no bridge file to delete.
            Assert.False(_host.Run("mods_adapter_delete", "{'guid':'example.stockpile'}").Ok);
            _host.WriteBridge(Guid, "{'schema':1,'pluginGuid':'example.stockpile','tools':[{'name':'peek','invoke':{'type':'ExampleMod.StockpileApi','method':'Count','args':['item']}}]}");
            string text = File.ReadAllText(_host.BridgeFile(Guid));

            Assert.Equal(Guid, Ok("mods_adapter_delete", "{'guid':'example.stockpile'}")["guid"].AsString());
            Assert.False(File.Exists(_host.BridgeFile(Guid)));
            // With the file gone, the bundled declaration serves the mod again.
            Assert.Equal(new[] { "mod_example_stockpile_count", "mod_example_stockpile_add" }, ModManifest.ToolsFor(Guid).Select(t => t.Name));

            Ok("game_undo_last_write");
            // Undo writes back the exact earlier text, and its single peek tool returns.
            Assert.Equal(text, File.ReadAllText(_host.BridgeFile(Guid)));
            Assert.Equal("mod_example_stockpile_peek", Assert.Single(ModManifest.ToolsFor(Guid)).Name);
        }
    }
}
