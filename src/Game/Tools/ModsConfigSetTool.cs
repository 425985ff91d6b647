/*
 * Writes one plugin config entry from a serialized text value, saves the plugin's config, and
 * pushes an undo action onto WriteActionStack that restores the previous text and saves again.
 * When the new text matches the current one, nothing is written or pushed and a result with
 * changed=false is returned. Lookup failures and unparsable values are thrown through Fail.
 */
using System;
using DallaTor.Common.Json;

namespace DallaTor.Game.Tools
{
    // ---- mods_config_set（写入 / 可撤销）----
    internal sealed class ModsConfigSetTool : WriteToolBase
    {
        public override string Name { get { return "mods_config_set"; } }

        public override int TimeoutMs { get { return 8000; } }

        protected override GameToolJobResult Execute(JsonValue args)
        {
            ModBridge.RequireEnabled();
            var guid = args["guid"].AsString(null);
            var section = args["section"].AsString(null);
            var key = args["key"].AsString(null);
            var info = ModBridge.Find(guid) ?? throw Fail("找不到插件：" + (guid ?? "(空)"));
            if (info.Instance == null) throw Fail("插件未成功加载：" + info.Metadata.GUID);
            var entry = ModBridge.FindEntry(info, section, key) ?? throw Fail("找不到配置项：" + (section ?? "*") + "/" + (key ?? "(空)"));
            // The boxed value and its text are captured before any write; oldText is what the undo
            // later restores.
            var old = entry.BoxedValue;
            var oldText = ModBridge.Text(old);

            if (!args.Has("value") || args["value"].IsNull) throw Fail("value 不能为空");
            var newText = ModBridge.InputText(args["value"]);
            // Ordinal comparison of serialized text: "1" versus "1.0" counts as a change, and
            // identical text skips both the write and the undo entry.
            if (string.Equals(newText, oldText, StringComparison.Ordinal))
            {
                var msg = info.Metadata.Name + "：" + entry.Definition.Key + " 已经是 " + oldText + "，未写入";
                var unchanged = JsonValue.NewObject();
                unchanged.Set("guid", info.Metadata.GUID ?? string.Empty);
                unchanged.Set("section", entry.Definition.Section ?? string.Empty);
                unchanged.Set("key", entry.Definition.Key ?? string.Empty);
                unchanged.Set("old", ModBridge.ValueJson(old));
                unchanged.Set("value", ModBridge.ValueJson(entry.BoxedValue));
                unchanged.Set("changed", false);
                unchanged.Set("display", msg);
                return Ok(msg, unchanged);
            }
            try
            {
                entry.SetSerializedValue(newText);
            }
            catch (Exception e)
            {
                // A parse failure reports the input text, the setting's type name and the
                // exception message.
                throw Fail("值 " + newText + " 无法按 " + ModBridge.TypeName(entry.SettingType) + " 解析：" + e.Message);
            }
            try
            {
                // A failed save is only logged; the in-memory value stays changed and the undo
                // entry is still pushed.
                info.Instance.Config?.Save();
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("[mods] 保存 " + info.Metadata.GUID + " 配置失败：" + e.Message);
            }

            var name = info.Metadata.Name ?? info.Metadata.GUID ?? "mod";
            var what = name + "：" + entry.Definition.Section + "/" + entry.Definition.Key;
            // The closure captures entry, oldText and info, so undo re-applies the old serialized
            // text and saves if the instance and config still exist.
            WriteActionStack.Push("恢复 " + what, () =>
            {
                entry.SetSerializedValue(oldText);
                info.Instance?.Config?.Save();
            });

            var data = JsonValue.NewObject();
            data.Set("guid", info.Metadata.GUID ?? string.Empty);
            data.Set("section", entry.Definition.Section ?? string.Empty);
            data.Set("key", entry.Definition.Key ?? string.Empty);
            data.Set("old", ModBridge.ValueJson(old));
            // Read after the write, so it holds the value the entry stores, not the raw input.
            data.Set("value", ModBridge.ValueJson(entry.BoxedValue));
            data.Set("changed", true);
            // For example "FooMod：General/Speed：1 → 2（可能需要重启生效）".
            var display = what + "：" + oldText + " → " + ModBridge.Text(entry.BoxedValue) + "（可能需要重启生效）";
            data.Set("display", display);
            return Ok(display, data);
        }
    }
}
