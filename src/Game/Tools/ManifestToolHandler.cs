/*
 * Wraps one plugin tool declared in a manifest as a game tool handler. Start returns a job that
 * rechecks ModPolicy, calls the declared invoke method through ModManifest.Invoke and returns the
 * result with a display line. When a tool has a risk above zero, the call is also recorded in
 * WriteActionStack: as undoable if the manifest gave an undo call, and as non-undoable otherwise.
 */
using BepInEx;
using DallaTor.Common.Json;

namespace DallaTor.Game.Tools
{
    /// <summary>
    /// 按 manifest 声明执行一个插件工具。每个工具构造一个,自带它的插件与声明条目(tools.json 中 `tools` 数组的一项)。
    /// </summary>
    internal sealed class ManifestToolHandler : IGameToolHandler
    {
        private readonly string _name;
        private readonly PluginInfo _plugin;
        private readonly ManifestTool _tool;

        internal ManifestToolHandler(string name, PluginInfo plugin, ManifestTool tool)
        {
            _name = name;
            _plugin = plugin;
            _tool = tool;
        }

        public string Name => _name;
        // manifest 里声明的 timeout,缺省 8 秒
        public int TimeoutMs => _tool.TimeoutMs <= 0 ? 8000 : _tool.TimeoutMs;

        /// <summary>
        /// The closure captures args, and Run passes the same object to the undo call, so undo runs
        /// with exactly the arguments the tool ran with.
        /// </summary>
        public IGameToolJob Start(JsonValue args) => new OneShotJob(() => Run(args));

        /// <summary>
        /// Nothing runs until the job executes, so the enablement check and the reflective call
        /// both happen at job time, not when Start is called.
        /// </summary>
        private GameToolJobResult Run(JsonValue args)
        {
            var guid = _plugin?.Metadata?.GUID;
            // 执行前再次读取启用状态，避免运行期切换后仍按旧策略继续写入。
            if (!ModPolicy.IsEnabled(guid)) throw new System.InvalidOperationException("插件未启用：" + guid);
            var result = ModManifest.Invoke(_plugin, _tool.Invoke, args);
            var data = JsonValue.NewObject();
            data.Set("display", _tool.Label + "：已执行");
            data.Set("result", result);
            // 写操作:有 undo 声明 = 可逆记录,没有 = 不可逆记录。
            if (_tool.Risk > 0)
            {
                if (_tool.Undo == null) WriteActionStack.MarkNonUndoable(_tool.Label);
                else WriteActionStack.Push("撤销 " + _tool.Label, () => ModManifest.Invoke(_plugin, _tool.Undo, args));
            }
            return new GameToolJobResult { Data = data };
        }
    }
}
