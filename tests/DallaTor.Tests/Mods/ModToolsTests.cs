/*
 * Tests how tool declarations for other plug-ins become dispatcher tools. A plug-in's declaration
 * can be bundled, an external bridge file, AI-written or a built-in reference adapter. Its tools
 * appear only while the mod is enabled and are named "mod_" plus the mod id plus the lowercased
 * tool name. Calls go through ModsHost.Run with argument conversion, the write gate and undo. The
 * shared ModsHost fixture holds the static state, and the constructor's Fresh call resets it
 * before each test.
 */
using System.IO;
using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using DallaTor.Common.Json;
using DallaTor.Common.Protocol;
using DallaTor.Game.Tools;
using ExampleMod;
using Xunit;

namespace DallaTor.Tests.Mods
{
    /// <summary>Stands in for a second mod: a type whose static method takes every convertible type.</summary>
    [BepInPlugin("test.probe", "Probe", "1.0.0")]
    public class ProbePlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Echo joins every argument with "|" and prints floats in the invariant culture, so one
        /// string comparison shows how each argument was converted.
        /// </summary>
        public static string Echo(string s, bool b, int i, long l, float f, double d, Grade g)
        {
            return string.Join("|", s, b, i, l, f.ToString(System.Globalization.CultureInfo.InvariantCulture), d.ToString(System.Globalization.CultureInfo.InvariantCulture), g);
        }
    }

    /// <summary>Tools declared by other plug-ins.</summary>
    [Collection("Mods")]
    public class ModToolsTests
    {
        /// <summary>
        /// The id seen in tool names, example_stockpile, is this guid with its dot replaced by an
        /// underscore.
        /// </summary>
        private const string Guid = StockpilePlugin.Guid;
        private readonly ModsHost _host;

        public ModToolsTests(ModsHost host)
        {
            _host = host;
            // xUnit builds a new instance for each test, so every test starts with an empty config
            // folder, only StockpilePlugin loaded and nothing enabled.
            host.Fresh(typeof(StockpilePlugin));
        }

        /// <summary>
        /// Tools is null when a declaration is refused, as in the version mismatch case, so null
        /// maps to an empty array.
        /// </summary>
        private static string[] Names(ExtensionSummary e) { return e.Tools == null ? new string[0] : e.Tools.Select(t => t.Name).ToArray(); }

        [Fact]
        public void BundledDeclarationAppearsOnlyOnceTheModIsEnabled()
        {
            // While the mod is disabled no extension is listed and the name does not resolve, yet
            // the status still reports the bundled declaration and its two tools.
            Assert.Empty(ModBridge.Extensions());
            Assert.False(ModManifest.TryResolve("mod_example_stockpile_count", out _, out _));
            Assert.Equal(AdapterKind.Bundled, ModManifest.StatusFor(Guid).Kind);
            Assert.Equal(2, ModManifest.StatusFor(Guid).ToolCount);

            _host.Enable(Guid);
            ExtensionSummary mod = Assert.Single(ModBridge.Extensions());
            Assert.Equal("example_stockpile", mod.Id);
            Assert.Equal(3, mod.ConfigCount);
            Assert.Equal(new[] { "mod_example_stockpile_count", "mod_example_stockpile_add" }, Names(mod));
            // BuildExtensions gives an array of mods, each holding its tools in declaration order,
            // so index 1 is the add tool.
            JsonValue wire = Protocol.BuildExtensions(ModBridge.Extensions());
            Assert.Equal("mod_example_stockpile_add", wire[0]["tools"][1]["name"].AsString());
            Assert.Contains("mod_example_stockpile_add", ModBridge.Snapshot());

            // The choice is kept in mods.json; turning the mod off takes its tools away again.
            ModPolicy.Reload();
            // Reload rereads mods.json, so this proves the enabled flag was saved rather than only
            // held in memory.
            Assert.True(ModPolicy.IsEnabled(Guid));
            _host.Enable(Guid, false);
            Assert.Empty(ModBridge.Extensions());
            Assert.False(ModManifest.TryResolve("mod_example_stockpile_count", out _, out _));
        }

        [Fact]
        public void ExternalBridgeFileWinsAndAVersionMismatchOrABrokenFileDisablesTheMod()
        {
            _host.Enable(Guid);
            string peek = "{'schema':1,'pluginGuid':'example.stockpile','pluginVersion':'RANGE','tools':[{'name':'Peek','invoke':{'type':'ExampleMod.StockpileApi','method':'Count','args':['item']}}]}";
            // The bridge file replaces the bundled tools. Its range accepts version 1.2.0, and
            // "Peek" becomes "mod_example_stockpile_peek".
            _host.WriteBridge(Guid, peek.Replace("RANGE", ">=1.2, <2.0"));
            Assert.Equal(new[] { "mod_example_stockpile_peek" }, Names(ModBridge.Extensions()[0]));
            Assert.Equal(AdapterKind.External, ModManifest.StatusFor(Guid).Kind);

            // ">=2.0" excludes 1.2.0, so the mod stays listed but has null Tools instead of
            // falling back to the bundled tools.
            _host.WriteBridge(Guid, peek.Replace("RANGE", ">=2.0"));
            Assert.Null(ModBridge.Extensions()[0].Tools);
            Assert.Equal(AdapterKind.VersionMismatch, ModManifest.StatusFor(Guid).Kind);

            // A broken or foreign file does not fall back to the bundled declaration.
            _host.WriteBridge(Guid, "{'schema':1,'pluginGuid':'other.mod','tools':[]}");
            // A pluginGuid naming another plug-in and an unknown schema number both give Invalid
            // and leave the mod with no tools.
            Assert.Equal(AdapterKind.Invalid, ModManifest.StatusFor(Guid).Kind);
            _host.WriteBridge(Guid, "{'schema':2}");
            Assert.Equal(AdapterKind.Invalid, ModManifest.StatusFor(Guid).Kind);
            Assert.Empty(ModManifest.ToolsFor(Guid));
        }

        [Fact]
        public void DeclarationRulesDropUnsafeBadAndDuplicateTools()
        {
            _host.Enable(Guid);
            string call = "'invoke':{'type':'ExampleMod.StockpileApi','method':'Count','args':['item']}";
            // Five candidates: "risky" at risk 2 with no undo, "ok", "OK" (which lowercases to the
            // same name), "flat" with a non-object parameter schema, and "noinvoke" with no call.
            // Only "ok" survives a file written by hand.
            string tools = "[{'name':'risky','risk':2," + call + "},{'name':'ok'," + call + "},{'name':'OK'," + call + "},"
                + "{'name':'flat','parameters':{'type':'string'}," + call + "},{'name':'noinvoke'}]";
            _host.WriteBridge(Guid, "{'schema':1,'pluginGuid':'example.stockpile','tools':" + tools + "}");
            Assert.Equal(new[] { "mod_example_stockpile_ok" }, ModManifest.ToolsFor(Guid).Select(t => t.Name));
            // No risk is declared, so "ok" counts as a read tool.
            Assert.False(Protocol.IsWriteTool("mod_example_stockpile_ok"));

            // An AI-written declaration keeps a tool without undo but raises it to risk 2.
            _host.WriteBridge(Guid, "{'schema':1,'pluginAssembly':'ExampleMod','source':'ai','tools':" + tools + "}");
            // Here the plug-in is identified by pluginAssembly instead of pluginGuid. "risky" now
            // survives, while "OK", "flat" and "noinvoke" are still dropped.
            Assert.Equal(new[] { "mod_example_stockpile_risky", "mod_example_stockpile_ok" }, ModManifest.ToolsFor(Guid).Select(t => t.Name));
            Assert.All(ModManifest.ToolsFor(Guid), t => Assert.Equal(2, t.Risk));
            Assert.Equal(AdapterKind.Ai, ModManifest.StatusFor(Guid).Kind);
        }

        /// <summary>A plug-in in an assembly named BulletTime (no DLL, so no bundled file), as a built-in reference adapter knows it.</summary>
        private static Type BulletTimePlugin()
        {
            ModuleBuilder module = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("BulletTime"), AssemblyBuilderAccess.Run).DefineDynamicModule("BulletTime");
            TypeBuilder state = module.DefineType("BulletTime.GameStateManager", TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed);
            FieldBuilder ratio = state.DefineField("Ratio", typeof(double), FieldAttributes.Public | FieldAttributes.Static);
            // SetSpeedRatio only stores its argument in the static Ratio field, so the test can
            // read back exactly what the tool passed.
            ILGenerator il = state.DefineMethod("SetSpeedRatio", MethodAttributes.Public | MethodAttributes.Static, typeof(void), new[] { typeof(double) }).GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Stsfld, ratio);
            il.Emit(OpCodes.Ret);
            state.CreateType();
            TypeBuilder plugin = module.DefineType("BulletTime.Plugin", TypeAttributes.Public, typeof(BaseUnityPlugin));
            // The attribute gives the guid "com.bullettime", which is used for enabling and
            // becomes the "mod_com_bullettime_" tool prefix.
            plugin.SetCustomAttribute(new CustomAttributeBuilder(typeof(BepInPlugin).GetConstructors()[0], new object[] { "com.bullettime", "BulletTime", "1.5.0" }));
            plugin.DefineDefaultConstructor(MethodAttributes.Public);
            return plugin.CreateType();
        }

        [Fact]
        public void ABuiltInReferenceAdapterServesAKnownModWithoutDeclarationFiles()
        {
            Type plugin = BulletTimePlugin();
            // Fresh reloads with only this plug-in, so the stockpile mod is absent for this test.
            _host.Fresh(plugin);
            _host.Enable("com.bullettime");
            Assert.Equal(AdapterKind.Builtin, ModManifest.StatusFor("com.bullettime").Kind);
            Assert.Equal(new[] { "mod_com_bullettime_set_speed_ratio", "mod_com_bullettime_set_pause_mode" }, ModManifest.ToolsFor("com.bullettime").Select(t => t.Name));
            // Built-in set_speed_ratio passes the write gate, so a call to it records an undo
            // entry.
            Assert.True(Protocol.IsWriteTool("mod_com_bullettime_set_speed_ratio"));

            Assert.True(_host.Run("mod_com_bullettime_set_speed_ratio", "{'ratio':0.5}").Ok);
            // Ratio is 0.5, showing the JSON number reached SetSpeedRatio as a double.
            Assert.Equal(0.5, plugin.Assembly.GetType("BulletTime.GameStateManager").GetField("Ratio").GetValue(null));
            // Without an undo declaration the write is recorded as not undoable.
            Assert.Equal("最近一次写操作不可撤销：设置游戏速度", _host.Run("game_undo_last_write").ErrorMessage);
        }

        [Fact]
        public void ReadModToolRunsThroughTheDispatcher()
        {
            GameToolOutcome off = _host.Run("mod_example_stockpile_count", "{'item':'iron'}");
            // Before the mod is enabled, its tool name is unknown to the dispatcher.
            Assert.Equal("tool_not_found", off.ErrorCode);

            _host.Enable(Guid);
            // The result is compared with Count instead of 4, which keeps the check right whatever
            // earlier tests left in the static stockpile.
            StockpileApi.Add("iron", 4, Grade.Normal);
            GameToolOutcome read = _host.Run("mod_example_stockpile_count", "{'item':'iron'}");
            Assert.True(read.Ok, read.ErrorMessage);
            Assert.Equal("查看储备：已执行", read.Data["display"].AsString());
            Assert.Equal(StockpileApi.Count("iron"), read.Data["result"].AsLong());
            Assert.False(Protocol.IsWriteTool("mod_example_stockpile_count"));
            // A read tool leaves no entry on the undo stack.
            Assert.False(WriteActionStack.HasUndo);
        }

        [Fact]
        public void WriteModToolIsAWriteToolAndUndoesThroughItsUndo()
        {
            // IsWriteTool asks ModManifest.IsWrite through the ExtraWriteTool hook that ModsHost
            // sets, so the answer flips once the mod is enabled.
            Assert.False(Protocol.IsWriteTool("mod_example_stockpile_add"));
            _host.Enable(Guid);
            Assert.True(Protocol.IsWriteTool("mod_example_stockpile_add"));

            long before = StockpileApi.Count("copper");
            GameToolOutcome add = _host.Run("mod_example_stockpile_add", "{'item':'copper','amount':3,'grade':'fine'}");
            Assert.True(add.Ok, add.ErrorMessage);
            // With grade "fine", amount 3 adds 6 to the count, and "result" carries the new count
            // (before + 6).
            Assert.Equal(before + 6, add.Data["result"].AsLong());

            // Undo runs the tool's declared undo call, bringing copper back to its earlier count.
            GameToolOutcome undo = _host.Run("game_undo_last_write");
            Assert.True(undo.Ok, undo.ErrorMessage);
            Assert.Equal("已撤销：撤销 加入储备", undo.Data["display"].AsString());
            Assert.Equal(before, StockpileApi.Count("copper"));
        }

        [Fact]
        public void AFailingModCallIsAnErrorAndLeavesNothingToUndo()
        {
            _host.Enable(Guid);
            // 1000 is above MaxPerCall, which defaults to 100 in the config tests, so Add throws
            // and the error message starts with the method name.
            GameToolOutcome tooMany = _host.Run("mod_example_stockpile_add", "{'item':'gold','amount':1000,'grade':'rare'}");
            Assert.False(tooMany.Ok);
            Assert.StartsWith("Add 抛出异常：", tooMany.ErrorMessage);
            // "epic" is not a grade value, so this call fails as well.
            GameToolOutcome badGrade = _host.Run("mod_example_stockpile_add", "{'item':'gold','amount':1,'grade':'epic'}");
            Assert.False(badGrade.Ok);
            // Neither failure pushes an undo entry or changes the gold count.
            Assert.False(WriteActionStack.HasUndo);
            Assert.Equal(0, StockpileApi.Count("gold"));
        }

        [Fact]
        public void ArgumentsAreConvertedToTheMethodsParameterTypes()
        {
            // ProbePlugin is loaded beside the stockpile, and its guid "test.probe" gives the
            // prefix "mod_test_probe_".
            _host.Fresh(typeof(StockpilePlugin), typeof(ProbePlugin));
            _host.Enable("test.probe");
            // The args show each binding form. 's', {'arg':'b'}, {'name':'i'}, '${l}' and '$f'
            // each read a call argument. {'const':-2.5} passes a fixed value, and
            // {'default':'RARE'} supplies the enum argument that the call leaves out.
            _host.WriteBridge("test.probe", "{'schema':1,'pluginGuid':'test.probe','tools':[{'name':'echo','invoke':{'type':'DallaTor.Tests.Mods.ProbePlugin','method':'Echo',"
                + "'args':['s',{'arg':'b'},{'name':'i'},'${l}','$f',{'const':-2.5},{'default':'RARE'}]}}]}");
            GameToolOutcome echo = _host.Run("mod_test_probe_echo", "{'s':'x','b':true,'i':2.9,'l':-7.9,'f':0.5}");
            Assert.True(echo.Ok, echo.ErrorMessage);
            // Traced: 2.9 becomes int 2, -7.9 becomes long -7 (cut toward zero), true prints as
            // True, and "RARE" matches the enum value Rare regardless of case.
            Assert.Equal("x|True|2|-7|0.5|-2.5|Rare", echo.Data["result"].AsString());
        }
    }
}
