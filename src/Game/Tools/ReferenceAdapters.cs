/*
 * Holds built-in adapter manifests as JSON text and hands out the matching one for a loaded
 * plugin. For() gets the plugin's assembly name from ModBridge, looks it up without regard to
 * case, and parses the stored text with ModManifest.Parse. A plugin without an entry gets null.
 * Each manifest names the plugin assembly and a version lower bound, and lists tools. Every tool
 * carries a title, description, risk value, timeout, a parameter schema and an invoke block that
 * names a type, a method and an argument list.
 */
using System;
using System.Collections.Generic;
using BepInEx;

namespace DallaTor.Game.Tools
{
    /// <summary>
    /// Adapter manifests for well-known community mods, shipped with this companion
    /// mod. Each entry is keyed by the plugin's assembly name and describes functions
    /// of that plugin the assistant can invoke.
    /// </summary>
    internal static class ReferenceAdapters
    {
        /// <summary>
        /// Keyed by assembly name with OrdinalIgnoreCase, so the casing of the loaded plugin's name
        /// does not have to match the key. All three values share one layout: schema 1, a
        /// pluginAssembly equal to the key, a pluginVersion lower bound, and a tools array. The
        /// strings in each invoke.args match parameter names in the tool's schema. In open_demand,
        /// the last entry is an object with a default of false rather than a name, and recipeMode
        /// is left out of required. Tools whose properties object is empty take no arguments.
        /// </summary>
        private static readonly Dictionary<string, string> Adapters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {
                "DSPCalculator",
                "{\n  \"schema\": 1,\n  \"pluginAssembly\": \"DSPCalculator\",\n  \"pluginVersion\": \">=0.5\",\n  \"tools\": [\n    {\n      \"name\": \"open_calculator\",\n      \"title\": \"打开计算器\",\n      \"description\": \"打开 DSPCalculator 的计算器窗口。\",\n      \"risk\": 1,\n      \"timeoutMs\": 5000,\n      \"parameters\": { \"type\": \"object\", \"properties\": {} },\n      \"invoke\": { \"type\": \"DSPCalculator.API\", \"method\": \"OpenOneWindow\", \"args\": [] }\n    },\n    {\n      \"name\": \"open_demand\",\n      \"title\": \"按需求打开计算器\",\n      \"description\": \"按物品与数量打开计算器窗口；recipeMode=true 时按配方模式打开。\",\n      \"risk\": 1,\n      \"timeoutMs\": 5000,\n      \"parameters\": {\n        \"type\": \"object\",\n        \"properties\": {\n          \"itemId\": { \"type\": \"integer\" },\n          \"count\": { \"type\": \"number\" },\n          \"recipeMode\": { \"type\": \"boolean\" }\n        },\n        \"required\": [\"itemId\", \"count\"]\n      },\n      \"invoke\": {\n        \"type\": \"DSPCalculator.API\",\n        \"method\": \"OpenNewWindowWithDemand\",\n        \"args\": [\"itemId\", \"count\", { \"default\": false }]\n      }\n    }\n  ]\n}"
            },
            {
                "LSTM",
                "{\n  \"schema\": 1,\n  \"pluginAssembly\": \"LSTM\",\n  \"pluginVersion\": \">=0.9\",\n  \"tools\": [\n    {\n      \"name\": \"toggle_balance_window\",\n      \"title\": \"物流站平衡窗口\",\n      \"description\": \"打开/关闭 LSTM 的物流站平衡窗口。\",\n      \"risk\": 1,\n      \"timeoutMs\": 5000,\n      \"parameters\": { \"type\": \"object\", \"properties\": {} },\n      \"invoke\": { \"type\": \"LSTMMod.LSTM\", \"method\": \"ToggleBalanceWindow\", \"args\": [] }\n    },\n    {\n      \"name\": \"toggle_log_window\",\n      \"title\": \"物流站日志窗口\",\n      \"description\": \"打开/关闭 LSTM 的日志窗口。\",\n      \"risk\": 1,\n      \"timeoutMs\": 5000,\n      \"parameters\": { \"type\": \"object\", \"properties\": {} },\n      \"invoke\": { \"type\": \"LSTMMod.LSTM\", \"method\": \"ToggleLogWindow\", \"args\": [] }\n    },\n    {\n      \"name\": \"max_item_count\",\n      \"title\": \"物流站单格上限\",\n      \"description\": \"读取 LSTM 计算的远程物流站单格物品上限。\",\n      \"risk\": 0,\n      \"timeoutMs\": 5000,\n      \"parameters\": { \"type\": \"object\", \"properties\": {} },\n      \"invoke\": { \"type\": \"LSTMMod.LSTM\", \"method\": \"RemoteStationMaxItemCount\", \"args\": [] }\n    }\n  ]\n}"
            },
            {
                "BulletTime",
                "{\n  \"schema\": 1,\n  \"pluginAssembly\": \"BulletTime\",\n  \"pluginVersion\": \">=1.4\",\n  \"tools\": [\n    {\n      \"name\": \"set_speed_ratio\",\n      \"title\": \"设置游戏速度\",\n      \"description\": \"设置 BulletTime 的游戏速度倍率（1 = 正常）。\",\n      \"risk\": 1,\n      \"timeoutMs\": 5000,\n      \"parameters\": {\n        \"type\": \"object\",\n        \"properties\": { \"ratio\": { \"type\": \"number\" } },\n        \"required\": [\"ratio\"]\n      },\n      \"invoke\": { \"type\": \"BulletTime.GameStateManager\", \"method\": \"SetSpeedRatio\", \"args\": [\"ratio\"] }\n    },\n    {\n      \"name\": \"set_pause_mode\",\n      \"title\": \"暂停/继续\",\n      \"description\": \"开启或关闭 BulletTime 的暂停模式。\",\n      \"risk\": 1,\n      \"timeoutMs\": 5000,\n      \"parameters\": {\n        \"type\": \"object\",\n        \"properties\": { \"paused\": { \"type\": \"boolean\" } },\n        \"required\": [\"paused\"]\n      },\n      \"invoke\": { \"type\": \"BulletTime.GameStateManager\", \"method\": \"SetPauseMode\", \"args\": [\"paused\"] }\n    }\n  ]\n}"
            }
        };

        /// <summary>
        /// Returns null for an assembly that is not listed. A listed one is parsed again on every
        /// call, because nothing is cached here.
        /// </summary>
        internal static Manifest For(PluginInfo info)
        {
            string assemblyName = ModBridge.AssemblyName(info);
            string json;
            if (!Adapters.TryGetValue(assemblyName, out json))
            {
                return null;
            }
            return ModManifest.Parse(json);
        }
    }
}
