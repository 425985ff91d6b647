/*
 * Drives the plugin's settings tab in the game's options window through PluginHarness, using
 * clicks, key presses and typing. Each test then checks the effects where they land: page text,
 * the clipboard, the BepInEx config file, the JSON files in the sidecar's data directory, and the
 * plugin's live behaviour. Each test builds its own harness in a using block and reaches the tab
 * through Open or the options window's tab button. Changes that travel to the sidecar arrive
 * asynchronously and are polled with Until, while key bindings appear in the config file at once.
 * The plugin collection keeps these tests from overlapping with other tests that use the plugin.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using DallaTor.Common.Json;
using DallaTor.Game.Tools;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace DallaTor.Tests.Host
{
    /// <summary>The settings tab in the game's options window, driven as the player does.</summary>
    [Collection("plugin")]
    public sealed class SettingsTests
    {
        /// <summary>
        /// The game's options window; the settings page is looked up under it on every access
        /// rather than kept.
        /// </summary>
        private static Transform Options { get { return UIRoot.instance.optionWindow.transform; } }

        private static Transform Page { get { return Options.Find("content/model-tab-content/settings-page"); } }

        /// <summary>Chat window → gear button → the options window on our tab, then the section's nav entry.</summary>
        private static Transform Open(PluginHarness h, string section)
        {
            h.Press(KeyCode.R);
            h.Click("panel-bg/btn-box/setting-wnd-btn");
            // Opening the options window closes the chat window.
            Assert.False(h.WindowOpen);
            // After its nav entry is clicked, the chosen section's pane must be active.
            h.Click(Page.Find("nav/nav-" + section).gameObject);
            Transform pane = Page.Find("content/pane-" + section);
            Assert.True(pane.gameObject.activeInHierarchy);
            return pane;
        }

        /// <summary>
        /// With no path, the transform itself is clicked.
        /// </summary>
        private static void Click(PluginHarness h, Transform t, string path = null) { h.Click((path == null ? t : t.Find(path)).gameObject); }

        /// <summary>Clicks the field, lets it take focus and types (\b is Backspace, \n Enter).</summary>
        private static void Type(PluginHarness h, Transform field, string text)
        {
            h.Click(field.gameObject);
            // Two frames give the clicked field time to take focus before the keys are sent, and
            // one more frame lets the typed text take effect.
            h.Frames(2);
            Assert.True(InputField.Type(text));
            h.Frames();
        }

        private static string Text(Transform t, string path) { return t.Find(path).GetComponent<Text>().text; }

        /// <summary>A JSON file the stand-in sidecar keeps in its data dir.</summary>
        private static JsonValue SidecarFile(PluginHarness h, string name)
        {
            string path = Path.Combine(h.Root, "data", name);
            // A file not written yet reads as JsonValue.Null, so callers can poll before the
            // sidecar creates it.
            return File.Exists(path) ? JsonValue.Parse(File.ReadAllText(path)) : JsonValue.Null;
        }

        /// <summary>
        /// The plugin's BepInEx config file as text, for checking lines such as Hotkey = F8.
        /// </summary>
        private static string Cfg(PluginHarness h) { return File.ReadAllText(h.Plugin.Config.ConfigFilePath); }

        /// <summary>
        /// Only direct children that are themselves active, optionally filtered by name.
        /// </summary>
        private static Transform[] Rows(Transform list, string name = null) { return list.Cast<Transform>().Where(t => (name == null || t.name == name) && t.gameObject.activeSelf).ToArray(); }

        private static string[] Names(Transform list) { return Rows(list).Select(t => t.name).ToArray(); }

        [Fact]
        public void TheTabAppearsInTheGameOptionsWindowAndTheGeneralPageSetsPermissionShowsVersionsAndCopies()
        {
            using (PluginHarness h = new PluginHarness())
            {
                // The game's own way in: Watch injects the tab while the window is open.
                UIRoot.instance.OpenOptionWindow();
                // The tab is added while the window is open, so the test waits for it rather than
                // expecting it at once.
                h.Until(() => Options.Find("tab-buttons/tab-model-4") != null);
                Click(h, Options, "tab-buttons/tab-model-4");
                // The added tab sits at index 4 of the options window.
                Assert.Equal(4, UIRoot.instance.optionWindow.tabIndex);
                Click(h, Page, "nav/nav-general");
                Transform section = Page.Find("content/pane-general/body/viewport/content/section");
                string versions = PluginHarness.Texts(section.Find("version-card"));
                // The version card shows the plugin, the sidecar with its connection state, the
                // protocol, the game and the Unity versions.
                foreach (string v in new[] { "DallaTor " + Plugin.PluginVersion, "0.1.0-standin · 已连接", "v" + DallaTor.Common.Protocol.Protocol.Version, DallaTor.Game.GameRefs.GameVersion, Application.unityVersion })
                    Assert.Contains(v, versions);
                string dataDir = Path.Combine(h.Root, "data");
                Assert.Equal(dataDir, Text(section, "version-card/kv-dir/path"));
                // The data directory is shown and, via the copy button, placed on the clipboard.
                Click(h, section, "version-card/kv-dir/copy-dir-button");
                Assert.Equal(dataDir, GUIUtility.systemCopyBuffer);
                // The copied diagnostics include the sidecar version and the data directory.
                Click(h, Page, "content/pane-general/body/viewport/content/general-actions/copy-diagnostics-button");
                Assert.Contains("sidecar：0.1.0-standin", GUIUtility.systemCopyBuffer);
                Assert.Contains("数据目录：" + dataDir, GUIUtility.systemCopyBuffer);

                // Choosing takeover updates the status text at once, the sidecar's config once it
                // syncs, the BepInEx config line, and the plugin's current level.
                Click(h, section, "perm-row/perm-takeover");
                Assert.Equal("当前：接管", Text(section, "head/permission-status"));
                h.Until(() => SidecarFile(h, "config.json")["permissionLevel"].AsString() == "takeover");
                Assert.Contains("PermissionLevel = takeover", Cfg(h));
                Assert.Equal("takeover", h.Plugin.CurrentPermissionLevel);
                // A page that Create has just built already shows the versions, before any section switch.
                Assert.Equal("DallaTor " + Plugin.PluginVersion, DallaTor.UI.SettingsPageView.Create(new GameObject("host").transform, null).VersionPlugin.text);
            }
        }

        [Fact]
        public void ProvidersAndModelsAreEditedInDraftsAndSavedOnlyByTheWindowsApplyButton()
        {
            using (PluginHarness h = new PluginHarness())
            {
                Transform pane = Open(h, "model").Find("page-body");
                Transform providers = pane.Find("provider-pane/provider-list/viewport/content");
                Transform models = pane.Find("editor-pane/model-list/viewport/content");
                Transform editor = pane.Find("editor-pane");
                // The preset drop-down is filled from provider.catalog; picking one fills the id to add.
                UIComboBox presets = null;
                // The preset list is filled by the sidecar, so the test polls until the wanted
                // preset is present.
                h.Until(() => (presets = pane.GetComponentInChildren<UIComboBox>()) != null && presets.Items.Contains("OpenAI"));
                presets.OnItemButtonClick(presets.Items.IndexOf("OpenAI"));
                Assert.Equal("openai", pane.Find("provider-pane/add-provider-row/input").GetComponent<InputField>().text);
                // Adding selects the new provider, so the editor heading now shows its name.
                Click(h, pane, "provider-pane/add-provider-row/button");
                Assert.Equal(new[] { "provider-deepseek", "provider-openai" }, Names(providers));
                Assert.Equal("OpenAI", Text(editor, "editor-head/title"));

                // Adding two models and deleting the second leaves one; clicking it marks it
                // current with a badge.
                Type(h, editor.Find("add-model-row/input"), "gpt-x");
                Click(h, editor, "add-model-row/button");
                Type(h, editor.Find("add-model-row/input"), "gpt-y");
                Click(h, editor, "add-model-row/button");
                Click(h, Rows(models, "model-gpt-y")[0], "delete-button");
                Assert.Equal(new[] { "model-gpt-x" }, Names(models));
                Click(h, Rows(models, "model-gpt-x")[0]);
                Assert.Equal("当前", Text(Rows(models, "model-gpt-x")[0], "badge"));
                Type(h, editor.Find("api-key-row/api-key-input"), "sk-openai");

                // Deleting: the old provider goes; the last one stays.
                Click(h, Rows(providers, "provider-deepseek")[0]);
                // The first delete removes the selected original provider and the editor moves to
                // the one left; the second click is refused with a hint because one provider must
                // remain.
                Click(h, editor, "editor-head/delete-button");
                Click(h, editor, "editor-head/delete-button");
                Assert.Equal("至少保留一个供应商", Text(editor, "editor-hint"));
                Assert.Equal(new[] { "provider-openai" }, Names(providers));
                // Until apply, the sidecar's config still names the original provider as active.
                Assert.Equal("deepseek", SidecarFile(h, "config.json")["activeProvider"].AsString());

                // Apply sends the drafts; the sidecar's config then has the new provider active
                // with its model and key, and the deleted provider is gone.
                Click(h, Options, "apply-button");
                h.Until(() => SidecarFile(h, "config.json")["activeProvider"].AsString() == "openai");
                JsonValue config = SidecarFile(h, "config.json");
                Assert.Equal("gpt-x", config["activeModel"].AsString());
                Assert.Equal(new[] { "openai" }, config["providers"].Members.Select(m => m.Key));
                Assert.Equal("sk-openai", config["providers"]["openai"]["apiKey"].AsString());
                // The drafts refresh from config.state: the key is never shown back, only that one is stored.
                InputField key = editor.Find("api-key-row/api-key-input").GetComponent<InputField>();
                h.Until(() => ((Text)key.placeholder).text == "已配置，留空不修改");
                Assert.Equal("", key.text);
                Assert.Equal(new[] { "provider-openai" }, Names(providers));
                // No text anywhere on the page contains the stored key.
                Assert.DoesNotContain("sk-openai", PluginHarness.Texts(Page));
            }
        }

        /// <summary>A provider's /v1/models on 127.0.0.1: 401 without the right key, 404 elsewhere.</summary>
        private sealed class FakeProvider : IDisposable
        {
            private readonly HttpListener _http = new HttpListener();
            public readonly string Url;

            public FakeProvider()
            {
                // Binding port 0 lets the OS pick a free loopback port; the probe is stopped so
                // HttpListener can take that port.
                TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                _http.Prefixes.Add(Url + "/");
                _http.Start();
                // A background thread, so a listener left waiting does not keep the process alive.
                new Thread(Serve) { IsBackground = true }.Start();
            }

            private void Serve()
            {
                while (_http.IsListening)
                {
                    HttpListenerContext c;
                    // GetContext throws once Dispose closes the listener, which ends the loop and
                    // the thread.
                    try { c = _http.GetContext(); } catch (Exception) { return; }
                    bool found = c.Request.Url.AbsolutePath == "/v1/models";
                    bool authorized = c.Request.Headers["Authorization"] == "Bearer sk-good";
                    // A wrong path gets 404, the right path without the good key gets 401, and
                    // otherwise the server answers 200 with a two-model list.
                    c.Response.StatusCode = !found ? 404 : authorized ? 200 : 401;
                    byte[] body = Encoding.UTF8.GetBytes(c.Response.StatusCode == 200 ? "{\"data\":[{\"id\":\"local-large\"},{\"id\":\"local-small\"}]}" : "{}");
                    c.Response.OutputStream.Write(body, 0, body.Length);
                    c.Response.Close();
                }
            }

            public void Dispose() { _http.Close(); }
        }

        [Fact]
        public void KeyTestAndModelFetchGoToTheProviderAndTheResolvedUrlIsWrittenBack()
        {
            // using blocks dispose in reverse order, so the fake server outlives the harness.
            using (FakeProvider server = new FakeProvider())
            using (PluginHarness h = new PluginHarness())
            {
                Transform pane = Open(h, "model").Find("page-body");
                Transform editor = pane.Find("editor-pane");
                UIComboBox presets = null;
                // More than one item means the presets have arrived in addition to the first,
                // custom entry.
                h.Until(() => (presets = pane.GetComponentInChildren<UIComboBox>()) != null && presets.Items.Count > 1);
                // "Custom" clears and focuses the id field for a provider of one's own.
                presets.OnItemButtonClick(0);
                h.Frames(2);
                // Typing goes straight into the id field that the custom entry focused, without
                // clicking it.
                Assert.True(InputField.Type("local"));
                Click(h, pane, "provider-pane/add-provider-row/button");
                Assert.Equal("local", Text(editor, "editor-head/title"));
                // The base URL is the server root, without /v1.
                Type(h, editor.Find("base-url-row/base-url-input"), server.Url);
                Type(h, editor.Find("api-key-row/api-key-input"), "sk-bad");

                Text status = editor.Find("key-status").GetComponent<Text>();
                // The test button checks the key through the sidecar; the server's 401 reaches the
                // status text, and the key dot turns to the warning colour.
                Click(h, editor, "api-key-row/test-button");
                h.Until(() => status.text.Contains("401"));
                Assert.Equal(new Color(1f, 0.59f, 0.37f, 1f), editor.Find("editor-head/key-dot").GetComponent<Image>().color);
                // Three backspaces remove bad from sk-bad, and typing good leaves sk-good.
                Type(h, editor.Find("api-key-row/api-key-input"), "\b\b\bgood");
                Click(h, editor, "api-key-row/test-button");
                h.Until(() => status.text.StartsWith("Key 可用"));
                // The sidecar found the models under /v1: the URL field now says so.
                Assert.Equal(server.Url + "/v1", editor.Find("base-url-row/base-url-input").GetComponent<InputField>().text);

                // The catalog popup lists the models the server returned, in order; adding one
                // marks its row and puts it in the model list.
                Click(h, editor, "add-model-row/catalog-button");
                Transform popup = Page.Find("model-catalog-popup");
                h.Until(() => popup.gameObject.activeSelf);
                Transform list = popup.Find("catalog-list/viewport/content");
                Assert.Equal(new[] { "local-large", "local-small" }, Rows(list, "catalog-row").Select(r => Text(r, "label")));
                Click(h, Rows(list, "catalog-row")[1], "add-button");
                Assert.Equal("已添加", Text(Rows(list, "catalog-row")[1], "added"));
                Click(h, popup, "catalog-head/catalog-close-button");
                Assert.Single(Rows(editor.Find("model-list/viewport/content"), "model-local-small"));

                // Apply saves the resolved /v1 URL, the good key and the added model.
                Click(h, Options, "apply-button");
                h.Until(() => SidecarFile(h, "config.json")["providers"].Has("local"));
                JsonValue local = SidecarFile(h, "config.json")["providers"]["local"];
                Assert.Equal(server.Url + "/v1", local["baseUrl"].AsString());
                Assert.Equal("sk-good", local["apiKey"].AsString());
                Assert.Equal("local-small", local["models"][0]["id"].AsString());
            }
        }

        [Fact]
        public void KeyRowsCaptureTheNextChordRefuseConflictsAndApplyAtOnce()
        {
            using (PluginHarness h = new PluginHarness())
            {
                Transform table = Open(h, "keys").Find("body/key-table");
                Transform open = table.Find("row-open"), send = table.Find("row-send"), newline = table.Find("row-newline");
                Assert.Equal("R", Text(open, "key-label"));

                // A chord taken by another action is refused with a message.
                Click(h, send, "input");
                // Clicking the input starts a capture, shown by the waiting text.
                Assert.True(send.Find("input/waiting-text").gameObject.activeSelf);
                // R already opens the chat window, so the capture refuses it and Send keeps Enter.
                h.Press(KeyCode.R);
                Assert.Equal("已被「打开 / 关闭聊天窗」使用", Text(send, "conflict-text"));
                Assert.Equal("Enter", Text(send, "key-label"));
                Assert.False(h.WindowOpen);   // the captured press is not also the hotkey

                Click(h, open, "input");
                // A free key binds at once and is written to the config file without apply.
                h.Press(KeyCode.F8);
                Assert.Equal("F8", Text(open, "key-label"));
                Assert.False(h.WindowOpen);
                Assert.Contains("Hotkey = F8", Cfg(h));
                Click(h, send, "input");
                h.Press(KeyCode.F9);
                Assert.Contains("Send = F9", Cfg(h));

                // Cancel, and the 10 s timeout, end a capture without binding anything.
                Click(h, newline, "input");
                // The clear button ends the running capture.
                Click(h, newline, "clear-button");
                Assert.False(newline.Find("input/waiting-text").gameObject.activeSelf);
                Click(h, newline, "input");
                // Advancing the engine clock 11 s passes the 10 s capture timeout, and the next
                // frame ends the capture.
                Engine.Tick(11f);
                h.Frames();
                Assert.False(newline.Find("input/waiting-text").gameObject.activeSelf);
                // F10, pressed after the capture has ended, binds nothing, so Newline keeps its
                // default.
                h.Press(KeyCode.F10);
                Assert.Contains("Newline = Control+Return", Cfg(h));

                // Live: F8 now toggles the chat window, R does not, and F9 sends while Return stays a newline.
                Click(h, Options, "cancel-button");
                h.Press(KeyCode.F8);
                Assert.True(h.WindowOpen);
                h.Click("content-column/input/editor/scroll-view/viewport/content/InputField");
                h.Frames(2);
                Assert.True(InputField.Type("ping"));
                // Return is no longer Send, so the text stays unsent.
                h.Press(KeyCode.Return);
                Assert.DoesNotContain("ping", h.Transcript);
                h.Press(KeyCode.F9);
                h.Until(() => h.Transcript.Contains("ping"));
                h.Click("panel-bg/btn-box/close-wnd-btn");
                // With the window closed, R no longer opens it.
                h.Press(KeyCode.R);
                Assert.False(h.WindowOpen);

                // "Default" puts one row back, "reset all" every row.
                h.Press(KeyCode.F8);
                // Reopens with F8 and goes straight to the keys section through its nav entry.
                h.Click("panel-bg/btn-box/setting-wnd-btn");
                Click(h, Page, "nav/nav-keys");
                // Default restores only this row.
                Click(h, send, "default-button");
                Assert.Equal("Enter", Text(send, "key-label"));
                // Reset all restores every row, including the open hotkey, and writes it to the
                // config.
                Click(h, Page, "content/pane-keys/body/keys-footer/reset-button");
                Assert.Equal("R", Text(open, "key-label"));
                Assert.Contains("Hotkey = R", Cfg(h));
                Click(h, Options, "cancel-button");
                h.Press(KeyCode.R);
                Assert.True(h.WindowOpen);
            }
        }

        [Fact]
        public void SessionsPageListsEverySavesConversationsAndExportsRenamesAndDeletes()
        {
            using (PluginHarness h = new PluginHarness())
            {
                // Sending one message gives the current save a conversation.
                h.Press(KeyCode.R);
                h.Send("hello there");
                h.Until(() => h.Status == "就绪" && h.Transcript.Contains("hello there"));
                h.Click("panel-bg/btn-box/close-wnd-btn");
                // Another save played earlier, as the sidecar keeps it.
                long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                File.WriteAllText(Path.Combine(h.Root, "data", "saves", "old-save.json"), "{\"saveKey\":\"old-save\",\"saveName\":\"旧存档\",\"lastSeen\":" + (now - 60000)
                    + ",\"activeConversationId\":\"c-old\",\"conversations\":[{\"id\":\"c-old\",\"title\":\"铁矿规划\",\"updatedAt\":" + (now - 60000)
                    + ",\"history\":[{\"role\":\"user\",\"text\":\"铁矿够吗\",\"timestamp\":" + (now - 60000) + "}]}]}");

                Transform body = Open(h, "sessions").Find("body");
                Transform list = body.Find("list/viewport/content");
                // Both saves' conversations are listed, grouped by save with the current save
                // first.
                h.Until(() => Rows(list, "conv-row").Length == 2);
                Assert.Equal(new[] { "演示存档", "旧存档" }, Rows(list, "conv-group").Select(g => Text(g, "name")));
                Assert.Equal("共 2 个会话 · 2 个存档", Text(body, "toolbar/label"));
                // The search narrows rows by title; the two backspaces below then empty the
                // two-character query.
                Type(h, body.Find("toolbar/search"), "铁矿");
                Assert.Equal(new[] { "铁矿规划" }, Rows(list, "conv-row").Select(r => Text(r, "title")));
                Type(h, body.Find("toolbar/search"), "\b\b");
                // only-current hides other saves' groups, and the second click shows them again.
                Click(h, body, "toolbar/only-current");
                Assert.Equal(new[] { "演示存档" }, Rows(list, "conv-group").Select(g => Text(g, "name")));
                Click(h, body, "toolbar/only-current");

                // Export: the sidecar writes the file; its path is shown and copied.
                Transform old = Rows(list, "conv-row").Single(r => Text(r, "title") == "铁矿规划");
                // The sidecar writes the export; once the label reports it, the clipboard holds
                // the same path and the file contains the conversation's text.
                Click(h, old, "export-button");
                h.Until(() => Text(body, "toolbar/label").StartsWith("已导出到 "));
                string path = GUIUtility.systemCopyBuffer;
                Assert.Equal("已导出到 " + path, Text(body, "toolbar/label"));
                Assert.Contains("铁矿够吗", File.ReadAllText(path));

                Click(h, old, "rename-button");
                h.Frames(2);
                // Four backspaces after a caret placed behind the four-character title clear it,
                // and the trailing newline commits the rename.
                InputField.Focused.caretPosition = 4;   // the player clicks behind the old title
                Assert.True(InputField.Type("\b\b\b\b铜矿规划\n"));
                h.Until(() => SidecarFile(h, "saves/old-save.json")["conversations"][0]["title"].AsString() == "铜矿规划");
                // The new title shows at once; the reloaded index then draws fresh rows.
                Assert.Equal("铜矿规划", Text(old, "title"));
                h.Until(() => Rows(list, "conv-row").Any(r => r != old && Text(r, "title") == "铜矿规划"));

                // The row is looked up again because the reload has replaced the rows.
                old = Rows(list, "conv-row").Single(r => Text(r, "title") == "铜矿规划");
                Click(h, old, "delete-button");
                Assert.Equal("确定删除「铜矿规划」？删除后无法恢复。", UIMessageBox.current.message);
                // Answer(0) confirms the deletion; one row remains, and the file no longer holds
                // the conversation.
                UIMessageBox.current.Answer(0);
                h.Until(() => Rows(list, "conv-row").Length == 1);
                Assert.DoesNotContain(SidecarFile(h, "saves/old-save.json")["conversations"].Items, c => c["id"].AsString() == "c-old");
            }
        }

        [Fact]
        public void ToolsPageTogglesToolsAndTheThirdPartyModsWithTheirTier()
        {
            // ModPolicy's private static path field, reached by reflection.
            FieldInfo policyPath = typeof(ModPolicy).GetField("_path", BindingFlags.NonPublic | BindingFlags.Static);
            using (PluginHarness h = new PluginHarness())
            {
                // mods.json lives under this run's BepInEx/config (ModPolicy keeps the first path it sees).
                policyPath.SetValue(null, null);
                ModPolicy.Reload();
                // Loads the example mod through the Chainloader so it appears in the third-party
                // list.
                Chainloader.LoadPlugin(typeof(ExampleMod.StockpilePlugin));
                try
                {
                    Transform body = Open(h, "tools").Find("body");
                    Transform list = body.Find("list/viewport/content");
                    // Finds a visible tool row by the id it shows, or null when there is none.
                    Func<string, Transform> row = name => Rows(list, "tool-row").SingleOrDefault(r => Text(r, "info/id") == name);
                    // The list fills once the sidecar's tools arrive.
                    h.Until(() => row("game_get_power") != null);
                    // Compares only the first word of each group title.
                    Assert.Equal(new[] { "游戏读取", "游戏写入", "知识库", "其他" }, Rows(list, "group-title").Select(t => t.GetComponent<Text>().text.Split(' ')[0]));
                    Type(h, body.Find("toolbar/search"), "电力");
                    Assert.Equal(new[] { "game_get_power" }, Rows(list, "tool-row").Select(r => Text(r, "info/id")));
                    Type(h, body.Find("toolbar/search"), "\b\b");
                    // The knowledge-base chip shows only kb_search, and the all chip brings every
                    // tool back.
                    Click(h, body, "toolbar/chip-kb");
                    Assert.Equal(new[] { "kb_search" }, Rows(list, "tool-row").Select(r => Text(r, "info/id")));
                    Click(h, body, "toolbar/chip-all");

                    // Turning a tool off lands in the sidecar's disabledTools, the row redraws
                    // with its switch off, and enable-all empties the list again.
                    Click(h, row("game_get_power"), "toggle");
                    h.Until(() => SidecarFile(h, "config.json")["disabledTools"].Count == 1);
                    Assert.Equal("game_get_power", SidecarFile(h, "config.json")["disabledTools"][0].AsString());
                    h.Until(() => row("game_get_power") != null && !row("game_get_power").Find("toggle").GetComponent<UISwitch>().isOn);
                    Click(h, body, "toolbar/enable-all");
                    h.Until(() => SidecarFile(h, "config.json")["disabledTools"].Count == 0);

                    // The mods chip: enabling a mod offers its tools to the sidecar; its tier cycles.
                    Click(h, body, "toolbar/chip-third");
                    Transform mod = Rows(list, "tool-row").Single();
                    Assert.Equal("Stockpile", Text(mod, "info/name-row/name"));
                    // Enabling the mod writes mods.json under the BepInEx config directory at
                    // once; once synced, the sidecar lists the mod with its two tools in
                    // extensions.json.
                    Click(h, mod, "toggle");
                    string modsJson = Path.Combine(Paths.ConfigPath, "dallator", "mods.json");
                    Assert.True(JsonValue.Parse(File.ReadAllText(modsJson))["mods"]["example.stockpile"]["enabled"].AsBool());
                    h.Until(() => SidecarFile(h, "extensions.json")["extensions"].Count == 1);
                    JsonValue ext = SidecarFile(h, "extensions.json")["extensions"][0];
                    Assert.Equal("example.stockpile", ext["guid"].AsString());
                    Assert.Equal(2, ext["tools"].Count);
                    // Each click on the access pill moves to the next tier, shown on the pill and
                    // written to mods.json: read-only, then takeover, then limited.
                    foreach ((string label, string tier) in new[] { ("只读", "readonly"), ("接管", "takeover"), ("受限", "limited") })
                    {
                        Click(h, Rows(list, "tool-row").Single(), "info/name-row/access-pill");
                        Assert.Equal(label, Text(Rows(list, "tool-row").Single(), "info/name-row/access-pill/access"));
                        Assert.Equal(tier, JsonValue.Parse(File.ReadAllText(modsJson))["mods"]["example.stockpile"]["permission"].AsString());
                    }
                }
                finally
                {
                    // Resets the path, the policy and the manifest so later tests see neither this
                    // run's config directory nor the example mod.
                    policyPath.SetValue(null, null);
                    ModPolicy.Reload();
                    ModManifest.Reset();
                }
            }
        }

        [Fact]
        public void AboutPageCopiesCreditsAndTheGroupNumberAndShowsTheQrCode()
        {
            using (PluginHarness h = new PluginHarness())
            {
                Transform content = Open(h, "about").Find("body/viewport/content");
                // The credits button copies the library's project link to the clipboard.
                Click(h, content, "credits/copy-bepinex");
                Assert.Equal("https://github.com/BepInEx/BepInEx", GUIUtility.systemCopyBuffer);
                // The copy button copies the group number.
                Click(h, content, "group-card/copy-row/copy-group-button");
                Assert.Equal("123456789", GUIUtility.systemCopyBuffer);
                // The QR code is drawn as a texture 160 pixels wide.
                Texture qr = content.Find("group-card/qr").GetComponent<RawImage>().texture;
                Assert.Equal(160, qr.width);
            }
        }
    }
}
