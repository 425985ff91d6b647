/*
 * Builds the tools page of the settings panel: catalog tools listed by group chip and search text,
 * plus a separate view of third-party plugins. A tool switch flips its name in a local disabled
 * set, and Save sends a copy through ModelSettingsTab.RequestToolsSet. The reply arrives later
 * through TakeToolsStateResult, which Tick (meant to run every frame) consumes to replace the
 * disabled set and the catalog. Plugin switches and permission pills write ModPolicy directly
 * instead. Every Render destroys all rows under ToolsList and rebuilds them from _catalog,
 * _disabled, _group and _search. The legend line doubles as a timed status message.
 */
using System;
using System.Collections.Generic;
using DallaTor.Common.Protocol;
using DallaTor.Game.Tools;
using DallaTor.I18n;
using UnityEngine;
using UnityEngine.UI;

namespace DallaTor.UI
{
    // 「工具」设置分页：按分组列出内置工具与第三方 mod，开关写回停用名单 / mod 策略。
    internal sealed class SettingsToolsPage
    {
        /// <summary>
        /// Group key for the plugin view. Catalog entries mapped to it are never listed, and
        /// selecting it makes Render draw the plugin list instead of the catalog.
        /// </summary>
        private const string ModGroup = "thirdparty";

        /// <summary>
        /// Display order of catalog groups. GroupOf maps every entry to one of these keys or to
        /// ModGroup, so no entry falls outside this loop.
        /// </summary>
        private static readonly string[] GroupOrder =
        {
            "game.read", "game.write",
            "kb", "blueprint", "other",
        };

        private readonly SettingsPageView _view;
        /// <summary>
        /// Replaced wholesale rather than edited, and only when a source supplies a non-empty list,
        /// so an empty pull keeps the last known catalog.
        /// </summary>
        private List<ToolCatalogEntryInfo> _catalog = new();
        /// <summary>
        /// Names of tools whose switch is off. Names are matched case-sensitively, and a name
        /// absent from the set means the tool is enabled.
        /// </summary>
        private readonly HashSet<string> _disabled = new(StringComparer.Ordinal);
        /// <summary>
        /// Selected chip. Null means all groups.
        /// </summary>
        private string? _group;
        private string _search = string.Empty;
        /// <summary>
        /// Legend text taken from the view at construction. ClearStatus restores it, and Render
        /// uses it as the prefix of the count line.
        /// </summary>
        private string _legend;
        private string? _status;
        /// <summary>
        /// Time.unscaledTime after which Tick clears _status.
        /// </summary>
        private float _statusUntil;
        private bool _loaded;
        /// <summary>
        /// Earliest unscaled time for the next catalog retry in Tick. Retries are spaced 2 seconds
        /// apart.
        /// </summary>
        private float _nextRetry;
        /// <summary>
        /// ModManifest.Version recorded by the last RenderMods. While the plugin view is open, Tick
        /// redraws whenever the manifest version moves away from this value.
        /// </summary>
        private int _modVersion = -1;

        public SettingsToolsPage(SettingsPageView view)
        {
            _view = view;
            // The template's legend must be captured before SetStatus or Render overwrite it.
            _legend = view.ToolsLegend != null ? view.ToolsLegend.text : string.Empty;
            // Listeners are wired before loading, because EnsureLoaded may render at once.
            Wire();
            EnsureLoaded();
        }

        private void Wire()
        {
            if (_view.ToolSearch != null)
            {
                // Every keystroke rebuilds the whole list. A null value is treated as an empty
                // query.
                _view.ToolSearch.onValueChanged.AddListener(value =>
                {
                    _search = value ?? string.Empty;
                    Render();
                });
            }
            // The null group is the "all" chip. The script chip maps to "other", which is where
            // GroupOf folds "script" and "ask".
            BindChip(_view.ToolChipAll, null);
            BindChip(_view.ToolChipRead, "game.read");
            BindChip(_view.ToolChipWrite, "game.write");
            BindChip(_view.ToolChipKb, "kb");
            BindChip(_view.ToolChipBlueprint, "blueprint");
            BindChip(_view.ToolChipScript, "other");
            BindChip(_view.ToolChipThird, ModGroup);
            // What EnableAll does depends on the group selected at click time.
            if (_view.ToolsEnableAll != null)
            {
                _view.ToolsEnableAll.onClick.AddListener(EnableAll);
            }
        }

        private void BindChip(Button? chip, string? group)
        {
            if (chip == null)
            {
                return;
            }
            // Each lambda captures its own group, so each chip selects a fixed key.
            chip.onClick.AddListener(() => SetGroup(group));
        }

        /// <summary>
        /// Does nothing after the first success. It copies what ModelSettingsTab already holds; if
        /// that leaves no catalog, it sends the current disabled set back unchanged to request a
        /// fresh state. If that send also fails, it shows the offline status for 3 seconds and
        /// leaves _loaded false, so a later call tries again.
        /// </summary>
        public void EnsureLoaded()
        {
            if (_loaded)
            {
                return;
            }
            PullFromModelTab();
            // Short-circuit: a request is sent only when the copied catalog is empty.
            if (_catalog.Count == 0 && !ModelSettingsTab.RequestToolsSet(_disabled))
            {
                SetStatus(Strings.Get("settings.sessions.offline"), 3f);
                return;
            }
            _loaded = true;
            Render();
        }

        // 每帧调用：重试拉取清单、消费 toolsState 结果、到期清掉状态文字。
        public void Tick()
        {
            // While there is still no catalog, every 2 seconds re-read the model tab. If the
            // catalog is still empty, re-send the disabled set to get a reply. Unlike
            // EnsureLoaded, a failed send here shows no status.
            if (_catalog.Count == 0 && Time.unscaledTime > _nextRetry)
            {
                _nextRetry = Time.unscaledTime + 2f;
                PullFromModelTab();
                if (_catalog.Count == 0 && ModelSettingsTab.RequestToolsSet(_disabled))
                {
                    _loaded = true;
                }
                if (_catalog.Count > 0)
                {
                    Render();
                }
            }
            // When the model tab reports changed data, copy it again and redraw.
            if (ModelSettingsTab.TakeToolsDirty())
            {
                PullFromModelTab();
                _loaded = true;
                Render();
            }
            // 正在看 mod 分组时，mod 清单版本变了就重绘。
            if (_group == ModGroup && _modVersion != ModManifest.Version)
            {
                Render();
            }
            // A successful toolsState reply replaces the disabled set completely. It also replaces
            // the catalog when the reply carries entries. A reply with Ok false changes nothing
            // here.
            ToolsStateInfo? result = ModelSettingsTab.TakeToolsStateResult();
            if (result != null && result.Ok)
            {
                _disabled.Clear();
                foreach (string name in result.Disabled)
                {
                    _disabled.Add(name);
                }
                if (result.ToolCatalog.Count > 0)
                {
                    _catalog = new List<ToolCatalogEntryInfo>(result.ToolCatalog);
                }
                _loaded = true;
                Render();
                // The "saved" text stays for 2 seconds. While _status is set, Render does not
                // write the count line.
                SetStatus(Strings.Get("settings.tools.saved"), 2f);
            }
            // Clearing restores the original legend rather than the count line. The count line
            // comes back on the next Render.
            if (!string.IsNullOrEmpty(_status) && Time.unscaledTime > _statusUntil)
            {
                ClearStatus();
            }
        }

        /// <summary>
        /// The catalog is copied only when the source is non-empty. _disabled is always rebuilt
        /// from CurrentDisabledTools, so a null list leaves every tool enabled.
        /// </summary>
        private void PullFromModelTab()
        {
            IReadOnlyList<ToolCatalogEntryInfo> catalog = ModelSettingsTab.CurrentToolCatalog;
            if (catalog != null && catalog.Count > 0)
            {
                _catalog = new List<ToolCatalogEntryInfo>(catalog);
            }
            _disabled.Clear();
            IReadOnlyList<string>? disabled = ModelSettingsTab.CurrentDisabledTools;
            if (disabled != null)
            {
                foreach (string name in disabled)
                {
                    _disabled.Add(name);
                }
            }
        }

        private void SetGroup(string? group)
        {
            _group = group;
            Render();
        }

        /// <summary>
        /// In the plugin view this enables every plugin. Otherwise it clears every disabled name
        /// and saves, which also enables tools hidden by the current chip or search.
        /// </summary>
        private void EnableAll()
        {
            if (_group == ModGroup)
            {
                EnableAllMods();
                return;
            }
            _disabled.Clear();
            Save();
        }

        private void EnableAllMods()
        {
            // Plugins with an empty GUID are skipped, as in RenderMods, because ModPolicy is keyed
            // by GUID.
            foreach (global::BepInEx.PluginInfo plugin in ModBridge.AllPlugins())
            {
                string modGuid = plugin.Metadata.GUID;
                if (string.IsNullOrEmpty(modGuid))
                {
                    continue;
                }
                ModPolicy.SetEnabled(modGuid, enabled: true);
            }
            // Policy changes are followed by a manifest reset and an extension notification, in
            // the same order as in ToggleMod.
            ModManifest.Reset();
            Plugin.Instance?.NotifyExtensionsChanged();
            Render();
        }

        // 三态循环 mod 的权限梯队。
        private void CycleModPermission(string guid)
        {
            // A permission change only redraws. It does not reset the manifest or notify the
            // plugin, unlike the enable switch.
            ModPolicy.CyclePermission(guid);
            Render();
        }

        private void ToggleMod(string guid)
        {
            // Writes the opposite of the current enabled state.
            ModPolicy.SetEnabled(guid, !ModPolicy.IsEnabled(guid));
            ModManifest.Reset();
            Plugin.Instance?.NotifyExtensionsChanged();
            Render();
        }

        private void Toggle(ToolCatalogEntryInfo entry)
        {
            // Remove returns false when the name was absent, meaning the tool was enabled, so the
            // name is added instead. Each click therefore flips the tool.
            if (!_disabled.Remove(entry.Name))
            {
                _disabled.Add(entry.Name);
            }
            Save();
        }

        /// <summary>
        /// Renders first from the edited set, so the switch moves at once. The copied list, not the
        /// live set, is what gets sent. If the send fails, the local edit is rolled back by
        /// re-reading the model tab, and the offline status shows for 3 seconds.
        /// </summary>
        private void Save()
        {
            List<string> snapshot = new(_disabled);
            Render();
            if (ModelSettingsTab.RequestToolsSet(snapshot))
            {
                return;
            }
            PullFromModelTab();
            Render();
            SetStatus(Strings.Get("settings.sessions.offline"), 3f);
        }

        // ---- 渲染 ------------------------------------------------------

        private void Render()
        {
            if (_view.ToolsList == null)
            {
                return;
            }
            // Rows are rebuilt on every render. Listeners belong to the new rows, so clicks do not
            // pile up on old handlers.
            ClearChildren(_view.ToolsList);

            // The plugin view skips the catalog and its count line, because RenderMods writes its
            // own legend.
            if (_group == ModGroup)
            {
                RenderMods();
                RenderChips();
                return;
            }

            // Counts rows across all groups. It decides where group gaps go and whether the empty
            // row is needed.
            int rendered = 0;
            foreach (string group in GroupOrder)
            {
                List<ToolCatalogEntryInfo> members = new();
                foreach (ToolCatalogEntryInfo entry in _catalog)
                {
                    // Matches also applies the selected chip, so with a chip chosen only that
                    // group's pass yields members. Example: with _group "kb" and search "map",
                    // only kb entries whose Name or Label contains "map" survive.
                    if (GroupOf(entry) == ModGroup || GroupOf(entry) != group || !Matches(entry))
                    {
                        continue;
                    }
                    members.Add(entry);
                }
                if (members.Count == 0)
                {
                    continue;
                }
                // A gap goes before every group with rows except the first.
                if (_view.ToolGapTemplate != null && rendered > 0)
                {
                    Instantiate(_view.ToolGapTemplate, _view.ToolsList, "tool-gap");
                }
                AddGroupTitle(group, members.Count);
                foreach (ToolCatalogEntryInfo entry in members)
                {
                    RenderRow(entry);
                    rendered++;
                }
            }
            if (rendered == 0)
            {
                AddEmptyRow(Strings.Get("settings.tools.empty"));
            }
            RenderChips();
            // The count covers all non-plugin catalog entries, whatever the filter. For example,
            // 40 tools with 3 disabled pass (40, 3) to the count string.
            if (_view.ToolsLegend != null && string.IsNullOrEmpty(_status))
            {
                int total = 0;
                int disabled = 0;
                foreach (ToolCatalogEntryInfo entry in _catalog)
                {
                    if (GroupOf(entry) == ModGroup)
                    {
                        continue;
                    }
                    total++;
                    if (_disabled.Contains(entry.Name))
                    {
                        disabled++;
                    }
                }
                _view.ToolsLegend.text = _legend + "  " + Strings.Get("settings.tools.count", total, disabled);
            }
        }

        // ---- 第三方 mod --------------------------------------------------

        private void RenderMods()
        {
            List<ModEntry> entries = new();
            foreach (global::BepInEx.PluginInfo plugin in ModBridge.AllPlugins())
            {
                // Plugins without a GUID cannot be keyed in ModPolicy and are left out.
                string guid = plugin.Metadata.GUID ?? string.Empty;
                if (guid.Length == 0)
                {
                    continue;
                }
                entries.Add(new ModEntry
                {
                    Guid = guid,
                    Name = plugin.Metadata.Name ?? guid,
                    Version = plugin.Metadata.Version?.ToString() ?? string.Empty,
                    ConfigCount = plugin.Instance?.Config == null
                        ? 0
                        : ModBridge.Entries(plugin).Count,
                    LoadFailed = plugin.Instance is null,
                    Enabled = ModPolicy.IsEnabled(guid),
                    Permission = ModPolicy.PermissionFor(guid),
                    Adapter = ModManifest.StatusFor(guid),
                });
            }
            // Counts enabled plugins over the whole list, not just search matches, so the legend
            // ignores the search.
            int enabled = 0;
            foreach (ModEntry mod in entries)
            {
                if (mod.Enabled)
                {
                    enabled++;
                }
            }
            int shown = 0;
            foreach (ModEntry mod in entries)
            {
                if (!MatchesMod(mod))
                {
                    continue;
                }
                RenderModRow(mod);
                shown++;
            }
            // The empty row appears both when there are no plugins and when the search matches
            // none.
            if (shown == 0)
            {
                AddEmptyRow(Strings.Get("settings.tools.mod.empty"));
            }
            if (_view.ToolsLegend != null)
            {
                _view.ToolsLegend.text = Strings.Get("settings.tools.mod.legend")
                    + "  " + Strings.Get("settings.tools.mod.count", entries.Count, enabled);
            }
            // Recorded so Tick can tell when the manifest has changed since this draw.
            _modVersion = ModManifest.Version;
        }

        // ---- 过滤 / 分组（本地）-----------------------------------------

        private bool Matches(ToolCatalogEntryInfo entry)
        {
            // The chip filter comes first. The search is trimmed and matched case-insensitively as
            // a substring of Name or Label; Description is not searched.
            if (_group != null && GroupOf(entry) != _group)
            {
                return false;
            }
            string query = (_search ?? string.Empty).Trim();
            if (query.Length == 0)
            {
                return true;
            }
            if (!string.IsNullOrEmpty(entry.Name)
                && entry.Name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
            if (!string.IsNullOrEmpty(entry.Label)
                && entry.Label.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Plugin search ignores the chip and matches Name or Guid.
        /// </summary>
        private bool MatchesMod(ModEntry mod)
        {
            string query = (_search ?? string.Empty).Trim();
            if (query.Length == 0)
            {
                return true;
            }
            return (!string.IsNullOrEmpty(mod.Name)
                    && mod.Name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
                || mod.Guid.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Known keys pass through, and "script", "ask" and "other" fold into "other". An empty
        /// group falls back to risk: Risk 0 or below goes to "game.read", anything higher to
        /// "game.write". Any other non-empty key becomes "other". Example: Group "" with Risk 1
        /// gives "game.write"; Group "foo" gives "other".
        /// </summary>
        private static string GroupOf(ToolCatalogEntryInfo entry)
        {
            string group = entry.Group;
            if (group == "game.read"
                    || group == "game.write"
                    || group == "kb"
                    || group == "blueprint"
                    || group == ModGroup)
            {
                return group;
            }
            if (group == "script"
                    || group == "ask"
                    || group == "other")
            {
                return "other";
            }
            return string.IsNullOrEmpty(group)
                ? (entry.Risk <= 0 ? "game.read" : "game.write")
                : "other";
        }

        // ---- 行 --------------------------------------------------------

        private void AddGroupTitle(string group, int count)
        {
            // Without a title template, groups get no title, but their rows are still drawn.
            GameObject? template = _view.ToolGroupTitleTemplate;
            if (template == null)
            {
                return;
            }
            Text? text = Instantiate(template, _view.ToolsList, "group-title").GetComponent<Text>();
            if (text != null)
            {
                // Produces a title such as "label · 5".
                text.text = string.Format("{0} · {1}", GroupLabel(group), count);
            }
        }

        /// <summary>
        /// Any key not listed, including "other", gets the "other" label.
        /// </summary>
        private static string GroupLabel(string group)
        {
            switch (group)
            {
                case "game.read":
                    return Strings.Get("settings.tools.group.read");
                case "game.write":
                    return Strings.Get("settings.tools.group.write");
                case "kb":
                    return Strings.Get("settings.tools.group.kb");
                case "blueprint":
                    return Strings.Get("settings.tools.group.bp");
                case ModGroup:
                    return Strings.Get("settings.tools.group.third");
                default:
                    return Strings.Get("settings.tools.group.other");
            }
        }

        private void RenderRow(ToolCatalogEntryInfo entry)
        {
            GameObject? node = NewRow();
            if (node == null)
            {
                return;
            }
            // Disabled rows are dimmed by lowering text and pill alpha, for example name alpha
            // 0.784 against 0.35.
            bool enabled = !_disabled.Contains(entry.Name);
            RowBinding row = BindRow(node);
            row.Entry = entry;
            if (row.Name != null)
            {
                row.Name.text = string.IsNullOrEmpty(entry.Label) ? entry.Name : entry.Label;
                row.Name.color = new Color(1f, 1f, 1f, enabled ? 0.784f : 0.35f);
            }
            if (row.Id != null)
            {
                // An empty Source or "builtin" shows the bare name. Other sources append the
                // source name, falling back to Source when SourceName is null.
                bool builtin = string.IsNullOrEmpty(entry.Source) || entry.Source == "builtin";
                row.Id.text = builtin
                    ? entry.Name
                    : entry.Name + " · " + Strings.Get("settings.tools.source", entry.SourceName ?? entry.Source);
                row.Id.color = new Color(1f, 1f, 1f, enabled ? 0.42f : 0.2f);
            }
            if (row.Description != null)
            {
                row.Description.text = entry.Description ?? string.Empty;
                // An empty description line is hidden.
                row.Description.gameObject.SetActive(!string.IsNullOrEmpty(row.Description.text));
            }
            if (row.Access != null)
            {
                // The label has three risk tiers, but AccessColor has only two colors.
                row.Access.text = AccessLabel(entry.Risk);
                row.Access.color = AccessColor(entry.Risk);
            }
            if (row.AccessPill != null)
            {
                Color pill = AccessColor(entry.Risk);
                row.AccessPill.color = new Color(pill.r, pill.g, pill.b, enabled ? 0.16f : 0.07f);
            }
            if (row.Switch != null)
            {
                // The switch only shows the state. Clicks are handled by the Button found on the
                // same "toggle" node.
                row.Switch.SetToggleNoEvent(enabled);
            }
            if (row.Toggle != null)
            {
                // The click reads row.Entry, set above. It flips the tool and saves, and saving
                // re-renders the list.
                row.Toggle.onClick.AddListener(() => Toggle(row.Entry!));
            }
        }

        // mod 行：开关管 mod 本身的启用，药丸显示并循环它的权限梯队。
        private void RenderModRow(ModEntry mod)
        {
            GameObject? node = NewRow();
            if (node == null)
            {
                return;
            }
            RowBinding row = BindRow(node);
            if (row.Name != null)
            {
                row.Name.text = mod.Name;
                row.Name.color = new Color(1f, 1f, 1f, mod.Enabled ? 0.784f : 0.35f);
            }
            if (row.Id != null)
            {
                string version = string.IsNullOrEmpty(mod.Version) ? string.Empty : " · v" + mod.Version;
                // Example: guid "a.b", version "1.2" and 3 config entries give "a.b · v1.2 · 3
                // 个配置项".
                row.Id.text = string.Format("{0}{1} · {2} 个配置项", mod.Guid, version, mod.ConfigCount);
                row.Id.color = new Color(1f, 1f, 1f, mod.Enabled ? 0.42f : 0.2f);
            }
            if (row.Description != null)
            {
                // Always shown, because it carries the adapter status.
                row.Description.text = AdapterLabel(mod.Adapter);
                row.Description.gameObject.SetActive(true);
                row.Description.color = new Color(1f, 1f, 1f, mod.Enabled ? 0.55f : 0.3f);
            }
            if (row.Access != null)
            {
                row.Access.text = TierLabel(mod.Permission);
                row.Access.color = TierColor(mod.Permission);
            }
            if (row.AccessPill != null)
            {
                Color pill = TierColor(mod.Permission);
                row.AccessPill.color = new Color(pill.r, pill.g, pill.b, mod.Enabled ? 0.16f : 0.07f);
            }
            // 点击药丸（access-pill 按钮）循环权限梯队。
            Button? badgeButton = FindComponent<Button>(node.transform, "info/name-row/access-pill");
            // The pill's Button is looked up here because BindRow binds only its Image.
            if (badgeButton != null)
            {
                badgeButton.onClick.AddListener(() => CycleModPermission(mod.Guid));
            }
            // 右侧切换键表达的是 mod enabled/disabled（`ModPolicy.SetEnabled`）。
            if (row.Switch != null)
            {
                row.Switch.SetToggleNoEvent(mod.Enabled);
            }
            if (row.Toggle != null)
            {
                // Captures this row's GUID, so each switch toggles its own plugin.
                row.Toggle.onClick.AddListener(() => ToggleMod(mod.Guid));
            }
        }

        // 单条 mod 快照：只留 `RenderModRow` 需要的字段，让 `RenderMods` 的计数与过滤不必反复扫描 `AllPlugins`。
        private sealed class ModEntry
        {
            public string Guid = string.Empty;
            public string Name = string.Empty;
            public string Version = string.Empty;
            public int ConfigCount;
            public bool LoadFailed;
            public bool Enabled;
            public string Permission = string.Empty;
            /// <summary>
            /// Read by AdapterLabel through Kind and ToolCount.
            /// </summary>
            public AdapterStatus Adapter;
        }

        /// <summary>
        /// Returns null when there is no row template, and callers then draw nothing for that row.
        /// </summary>
        private GameObject? NewRow()
        {
            GameObject? template = _view.ToolRowTemplate;
            return template == null ? null : Instantiate(template, _view.ToolsList, "tool-row");
        }

        /// <summary>
        /// The paths follow the row template's layout. A missing child yields a null field, and the
        /// matching render step is skipped. Toggle and Switch are both read from the same "toggle"
        /// node.
        /// </summary>
        private static RowBinding BindRow(GameObject node)
        {
            return new RowBinding
            {
                Name = FindText(node.transform, "info/name-row/name"),
                Id = FindText(node.transform, "info/id"),
                Description = FindText(node.transform, "info/desc"),
                Access = FindText(node.transform, "info/name-row/access-pill/access"),
                AccessPill = FindComponent<Image>(node.transform, "info/name-row/access-pill"),
                Toggle = FindComponent<Button>(node.transform, "toggle"),
                Switch = FindComponent<UISwitch>(node.transform, "toggle"),
            };
        }

        /// <summary>
        /// Kinds that supply tools show ToolCount. Error kinds show fixed text, and any other kind
        /// falls through to "none".
        /// </summary>
        private static string AdapterLabel(AdapterStatus status)
        {
            switch (status.Kind)
            {
                case AdapterKind.Builtin:
                    return Strings.Get("settings.tools.mod.adapter.builtin", status.ToolCount);
                case AdapterKind.Bundled:
                    return Strings.Get("settings.tools.mod.adapter.bundled", status.ToolCount);
                case AdapterKind.External:
                    return Strings.Get("settings.tools.mod.adapter.external", status.ToolCount);
                case AdapterKind.Ai:
                    return Strings.Get("settings.tools.mod.adapter.ai", status.ToolCount);
                case AdapterKind.VersionMismatch:
                    return Strings.Get("settings.tools.mod.adapter.mismatch");
                case AdapterKind.Invalid:
                    return Strings.Get("settings.tools.mod.adapter.invalid");
                case AdapterKind.Unavailable:
                    return Strings.Get("settings.tools.mod.adapter.unavailable");
                default:
                    return Strings.Get("settings.tools.mod.adapter.none");
            }
        }

        /// <summary>
        /// "takeover" and "readonly" have their own labels. Any other tier, empty included, reads
        /// as limited. TierColor uses the same fallback.
        /// </summary>
        private static string TierLabel(string tier)
        {
            if (tier == "takeover")
            {
                return Strings.Get("settings.tools.access.takeover");
            }
            if (tier == "readonly")
            {
                return Strings.Get("settings.tools.access.readonly");
            }
            return Strings.Get("settings.tools.access.limited");
        }

        private static Color TierColor(string tier)
        {
            if (tier == "takeover")
            {
                return new Color(0.99f, 0.59f, 0.37f, 1f);
            }
            if (tier == "readonly")
            {
                return new Color(0.72f, 0.72f, 0.72f, 1f);
            }
            return new Color(0.35f, 0.75f, 1f, 1f);
        }

        /// <summary>
        /// Highlights only the chip equal to _group. It runs on every render, including in the
        /// plugin view.
        /// </summary>
        private void RenderChips()
        {
            TintChip(_view.ToolChipAll, _group == null);
            TintChip(_view.ToolChipRead, _group == "game.read");
            TintChip(_view.ToolChipWrite, _group == "game.write");
            TintChip(_view.ToolChipKb, _group == "kb");
            TintChip(_view.ToolChipBlueprint, _group == "blueprint");
            TintChip(_view.ToolChipScript, _group == "other");
            TintChip(_view.ToolChipThird, _group == ModGroup);
        }

        private static void TintChip(Button? chip, bool on)
        {
            if (chip == null)
            {
                return;
            }
            // Chips whose target graphic is not an Image are left untinted.
            Image? image = chip.targetGraphic as Image;
            if (image == null)
            {
                return;
            }
            image.color = on
                ? new Color(0.353f, 0.749f, 1f, 0.35f)
                : new Color(0f, 0f, 0f, 0.38f);
        }

        /// <summary>
        /// Risk 2 or above is takeover, 1 is limited, and 0 or below is readonly.
        /// </summary>
        private static string AccessLabel(int risk)
        {
            if (risk >= 2)
            {
                return Strings.Get("settings.tools.access.takeover");
            }
            if (risk == 1)
            {
                return Strings.Get("settings.tools.access.limited");
            }
            return Strings.Get("settings.tools.access.readonly");
        }

        private static Color AccessColor(int risk)
        {
            if (risk >= 2)
            {
                return new Color(0.99f, 0.59f, 0.37f, 1f);
            }
            return new Color(0.35f, 0.75f, 1f, 1f);
        }

        /// <summary>
        /// Overwrites the legend. Render keeps the status in place while _status is set, and Tick
        /// clears it once the given seconds have passed.
        /// </summary>
        private void SetStatus(string text, float seconds)
        {
            _status = text;
            _statusUntil = Time.unscaledTime + seconds;
            if (_view.ToolsLegend != null)
            {
                _view.ToolsLegend.text = text;
            }
        }

        private void ClearStatus()
        {
            _status = null;
            if (_view.ToolsLegend != null)
            {
                _view.ToolsLegend.text = _legend;
            }
        }

        /// <summary>
        /// Reuses the row template, renamed, with its placeholder parts blanked or hidden.
        /// </summary>
        private void AddEmptyRow(string text)
        {
            GameObject? node = NewRow();
            if (node == null)
            {
                return;
            }
            node.name = "tool-empty";
            Text? name = FindText(node.transform, "info/name-row/name");
            if (name != null)
            {
                name.text = text;
            }
            // 清掉模板自带的占位内容，隐藏说明、药丸和开关。
            Text? id = FindText(node.transform, "info/id");
            if (id != null)
            {
                id.text = string.Empty;
            }
            Text? desc = FindText(node.transform, "info/desc");
            if (desc != null)
            {
                desc.gameObject.SetActive(false);
            }
            Transform? pill = node.transform.Find("info/name-row/access-pill");
            if (pill != null)
            {
                pill.gameObject.SetActive(false);
            }
            Transform? swt = node.transform.Find("toggle");
            if (swt != null)
            {
                swt.gameObject.SetActive(false);
            }
        }

        private static GameObject Instantiate(GameObject template, RectTransform parent, string name)
        {
            // Passing false for worldPositionStays makes the clone take its layout from the new
            // parent.
            GameObject node = UnityEngine.Object.Instantiate(template, parent, false);
            node.name = name;
            // 模板可能是 inactive 的；克隆出来后激活。
            node.SetActive(true);
            return node;
        }

        private static void ClearChildren(RectTransform parent)
        {
            // Walks from the last child to the first.
            for (int i = parent.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.Destroy(parent.GetChild(i).gameObject);
            }
        }

        /// <summary>
        /// Looks up a path relative to root and returns null when no child exists at that path.
        /// </summary>
        private static Text? FindText(Transform root, string path)
        {
            Transform? found = root.Find(path);
            return found == null ? null : found.GetComponent<Text>();
        }

        private static T? FindComponent<T>(Transform root, string path) where T : Component
        {
            Transform? found = root.Find(path);
            return found == null ? null : found.GetComponent<T>();
        }

        /// <summary>
        /// Found parts of one row. Entry is kept so the click closure can read the row's tool.
        /// </summary>
        private sealed class RowBinding
        {
            public ToolCatalogEntryInfo? Entry;
            public Text? Name;
            public Text? Id;
            public Text? Description;
            public Text? Access;
            public Image? AccessPill;
            public Button? Toggle;
            public UISwitch? Switch;
        }
    }
}
