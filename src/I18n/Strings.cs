/*
 * Maps string keys to display text and fills in their placeholders. Get and GetInvariant ask
 * ResolveTable for the table matching the current language code. If the key is not there they try
 * the zh-CN table ZhCn, and if it is missing from both they return the key itself. They run
 * string.Format only when arguments were passed: Get uses the current culture and GetInvariant the
 * invariant one. Tables maps language codes to tables and holds only zh-CN, so every lookup ends
 * in ZhCn. Nothing here changes the dictionaries after they are built; the only varying input is
 * the language code, read on every call.
 */
using System.Collections.Generic;
using System.Globalization;

namespace DallaTor.I18n
{
    /// <summary>
    /// Static, so every caller shares the same two dictionaries. Both are built once by the field
    /// initializers on first use of the class. An exception there, such as one from a duplicate
    /// key, would make that access and every later one throw TypeInitializationException, leaving
    /// all text lookups unusable.
    /// </summary>
    internal static class Strings
    {
        /// <summary>
        /// Returns the text for key, formatted with args under the current thread culture. Lookup
        /// order is the active table, then ZhCn, then the key itself, so a missing key shows up as
        /// its own name: Get("no.such.key") returns "no.such.key". A null key makes the dictionary
        /// lookup throw ArgumentNullException. Numbers with format specifiers follow the player's
        /// culture here, so use GetInvariant where the output must not change with locale.
        /// </summary>
        public static string Get(string key, params object[] args)
        {
            // The second TryGetValue runs only when the first misses. It reuses raw as its out
            // target, so on success raw holds the ZhCn text. When the active table already is
            // ZhCn, the second probe repeats the same lookup and misses again, which leads to the
            // key fallback.
            if (!ResolveTable().TryGetValue(key, out string raw) && !ZhCn.TryGetValue(key, out raw))
            {
                // Falling back to the key means callers never receive null for a non-null key. If
                // args are then passed, the key itself becomes the format string, so a key
                // containing braces would be parsed as placeholders.
                raw = key;
            }

            // Formatting is skipped when args is null or empty, so placeholders stay literal:
            // Get("tool.menu.required") returns the text still ending in {0}. An explicit Get(key,
            // null) binds null to the params array and takes this same branch. With args, every
            // placeholder index must be below args.Length. advisor.notice.reply uses {0} through
            // {2}, so passing only two arguments throws FormatException, while extra arguments are
            // ignored. Example: link.card.port with 3 and "A" gives 3号接口. A.
            return args == null || args.Length == 0 ? raw : string.Format(raw, args);
        }

        /// <summary>
        /// Uses the same lookup chain as Get but formats under CultureInfo.InvariantCulture, so
        /// numeric specifiers always use a dot as the decimal separator whatever the game's thread
        /// culture. Example: link.card.inserter has {2:0.#}. With a length of 2.5 this method gives
        /// 长度: 2.5格, while Get under a culture that writes decimals with a comma gives 长度: 2,5格.
        /// Likewise 12.34 in link.card.assembler's {0:0.0} becomes 12.3 here regardless of locale.
        /// </summary>
        public static string GetInvariant(string key, params object[] args)
        {
            // This must stay identical to the lookup in Get. If the fallback order changes in only
            // one method, the two will resolve the same key differently.
            if (!ResolveTable().TryGetValue(key, out string raw) && !ZhCn.TryGetValue(key, out raw))
            {
                raw = key;
            }

            // The no-argument branch returns raw untouched, so culture plays no part there and the
            // result equals Get's. Example: chat.conversation.time.hours_tenths with 2 and 5
            // yields 2.5小时. The dot comes from the entry text, not from culture, so both methods
            // give the same output for non-negative integer arguments. They differ only where a
            // culture-sensitive value, such as a double, is formatted.
            return args == null || args.Length == 0
                ? raw
                : string.Format(CultureInfo.InvariantCulture, raw, args);
        }

        /// <summary>
        /// Picks the table for the current language code. It returns ZhCn when the code is null,
        /// empty or not a key in Tables. It can only return null if Tables holds a null value,
        /// which the declaration order of the two fields prevents. Example: code "zh-CN" returns
        /// Tables["zh-CN"], which is ZhCn itself, and code "" skips the dictionary and returns ZhCn
        /// directly.
        /// </summary>
        private static Dictionary<string, string> ResolveTable()
        {
            // Read on every lookup instead of cached, so a language change takes effect on the
            // next Get or GetInvariant with no reset call.
            string code = DallaTor.Game.GameRefs.LanguageCode;
            // The IsNullOrEmpty test must come first because Dictionary.TryGetValue throws
            // ArgumentNullException on a null key. Tables uses the default ordinal, case-sensitive
            // comparer, so only the exact string zh-CN matches. A code such as zh-cn or en-US
            // misses and falls through to ZhCn, which with the current Tables gives the same table
            // either way.
            return !string.IsNullOrEmpty(code) && Tables.TryGetValue(code, out Dictionary<string, string> table)
                ? table
                : ZhCn;
        }

        /// <summary>
        /// The zh-CN text. It is both the zh-CN entry in Tables and the fallback for any key the
        /// selected table lacks; a key missing here and there shows as its raw name. Keys are
        /// dotted groups such as status., tool.name. and link.card.. Values are composite format
        /// strings whose {n} indexes, some with specifiers like {0:0.0}, set how many arguments
        /// callers must pass. The initializer calls Add, so a repeated key throws during type
        /// initialization. plugin.debug.usage has a bare {} and must be fetched without arguments.
        /// A literal brace in any formatted entry must be written {{ or }}.
        /// </summary>
        private static readonly Dictionary<string, string> ZhCn = new Dictionary<string, string>
        {
            { "title", "工业机甲终端" },
            { "status.connecting", "连接中…" },
            { "status.handshaking", "握手中…" },
            { "status.ready", "就绪" },
            { "status.regenerating", "重新推理…" },
            { "status.thinking", "思考中…" },
            { "status.tools", "调用工具…" },
            { "status.compacting", "整理上下文中…" },
            { "status.undoing", "撤销压缩…" },
            { "status.backoff", "重连中…" },
            { "status.disconnected", "未连接" },
            { "input.placeholder", "按 Enter 或点击此处输入…" },
            { "tool.menu.title", "工具" },
            { "tool.menu.hint", "输入 / 筛选 · 选择后本轮强制调用" },
            { "tool.menu.footer", "↑↓ 选择 · Enter 插入 · Esc 关闭" },
            { "tool.menu.empty", "没有匹配的工具" },
            { "tool.menu.loading", "正在连接 sidecar…" },
            { "tool.menu.required", "本轮强制调用：{0}" },
            { "ask.next", "下一个" },
            { "ask.submit", "提交" },
            { "ask.waiting", "等待你的回答…" },
            { "ask.review.skip", "（跳过）" },
            { "confirm.waiting", "等待你的确认…" },
            { "confirm.step", "确认" },
            { "confirm.agree", "同意" },
            { "confirm.reject", "拒绝" },
            { "advisor.notice.reply", "我已回复{0}，请过目：\n{1}\n请您按{2}键进入工业机甲终端查看完整内容。" },
            { "advisor.notice.confirm", "工程师，我请求{0}：\n{1}\n请您按{2}键进入工业机甲终端进行授权。" },
            { "advisor.notice.ask", "我需要您为如下事项做出抉择：\n{0}\n请您按{1}键进入工业机甲终端作出批示。" },
            { "advisor.notice.unknown_question", "你的问题" },
            { "config.missing_key", "尚未配置 AI。请点击窗口右上角的设置按钮，在「模型」页填写 API Key 并保存。" },
            { "config.invalid_key", "API Key 被服务端拒绝。请点击窗口右上角的设置按钮检查或更换 Key。" },
            { "config.unreachable", "无法连通 AI 服务。请检查网络；如果使用了自定义 API 地址，请在右上角设置里修改。" },
            { "config.ready", "AI 配置已就绪，可以开始提问了。" },
            { "status.needkey", "待配置" },
            { "save.bound", "已绑定存档「{0}」的对话（恢复 {1} 条历史）。" },
            { "save.bound.nocount", "已绑定存档「{0}」的对话。" },
            { "save.new", "已为存档「{0}」开启新对话。" },
            { "save.unbound", "已离开存档，对话暂时解绑。" },
            { "save.sandbox", "该存档已启用游戏沙盒工具（该存档的成就已关闭）。AI 的沙盒专属工具只在此时可用。" },
            { "sandbox.required", "当前存档未启用游戏沙盒工具，该操作被拒绝。" },
            { "welcome", "我是伊卡洛斯·贰。可以问我《戴森球计划》的机制、产线排布、或者卡住了该先修什么。" },
            { "chat.index.empty", "暂无提问" },
            { "goal.todo.group", "AI 待办" },
            { "goal.default.group", "游戏目标" },
            { "chat.index.delete.tip", "删除" },
            { "chat.index.new.tip", "新会话" },
            { "chat.conversation.created", "已新建会话。" },
            { "chat.conversation.deleted", "已删除会话。" },
            { "chat.conversation.busy", "正在回答当前问题，结束后再操作会话。" },
            { "chat.conversation.failed", "会话操作失败：{0}" },
            { "chat.index.undo.compaction.tip", "撤销压缩" },
            { "chat.compaction.label", "自动压缩上下文" },
            { "chat.compaction.empty", "（本次压缩没有生成摘要）" },
            { "chat.compaction.undone", "已撤销压缩；如果上下文再次超限，会重新压缩。" },
            { "chat.compaction.failed", "撤销压缩失败（{0}）。" },
            { "hint.disconnected", "未连接到 sidecar。请检查 BepInEx 日志，或改用 LaunchMode=connectOnly 自行启动。" },
            { "hint.conflict", "提示：{0}" },
            { "settings.tip.title", "设置" },
            { "settings.tip.text", "打开设置，切换模型 / 配置 API 密钥" },
            { "menu.tip.title", "AI窗口({0})" },
            { "menu.tip.text", "点击进入由 DallaTor 提供的聊天界面，可以咨询各种信息、分析产线" },
            { "system", "系统" },
            { "you", "你" },
            { "agent", "助手" },
            { "thinking.title", "思考" },
            { "thinking.title.streaming", "思考中…" },
            { "thinking.truncated", "\n…（思考内容过长，已省略）" },
            { "thinking.level.off", "关闭" },
            { "thinking.level.low", "低" },
            { "thinking.level.high", "高" },
            { "thinking.level.max", "极限" },
            { "permission.level.readonly", "只读" },
            { "permission.level.limited", "受限" },
            { "permission.level.takeover", "接管" },
            { "permission.status", "当前：{0}" },
            { "permission.changed.readonly", "权限：只读。AI 的每次写操作都会先请求你的确认。" },
            { "permission.changed.limited", "权限：受限。镜头、标记、面板、方位、撤销等低风险写操作直接执行；改存档的操作仍需确认。" },
            { "permission.changed.takeover", "权限：接管。所有写操作直接执行，不再询问。" },
            { "loading.running", "终端运行中…" },
            { "loading.done", "已完成" },
            { "tool.title", "工具 · {0}" },
            { "tool.name", "工具" },
            { "tool.running", "读取中…" },
            { "tool.ok", "完成" },
            { "tool.failed", "失败" },
            { "tool.args", "参数" },
            { "tool.result", "结果" },
            { "reply.time", "游戏时间 {0}" },
            { "reply.copy", "复制" },
            { "reply.stopped", "已停止" },
            { "reply.link.opening", "正在浏览器中打开链接…" },
            { "reply.link.open_failed", "无法打开浏览器，链接已复制到剪贴板" },
            { "blueprint.card.name", "蓝图" },
            { "blueprint.card.view", "查看" },
            { "blueprint.card.paste", "使用" },
            { "blueprint.card.meta.created", "创建 {0}" },
            { "blueprint.card.no_description", "暂无介绍" },
            { "blueprint.card.thumb", "蓝图" },
            { "blueprint.card.unknown_author", "未知作者" },
            { "blueprint.card.unknown_date", "未知日期" },
            { "blueprint.card.unknown_version", "未标注" },
            { "blueprint.card.source.generated", "生成" },
            { "blueprint.card.source.downloaded", "下载" },
            { "blueprint.card.source.copied", "复制" },
            { "blueprint.card.source.written", "保存" },
            { "blueprint.card.meta.rate", "产量 {0}/min" },
            { "blueprint.card.meta.buildings", "{0} 台" },
            { "blueprint.card.meta.size", "{0}×{1}" },
            { "blueprint.card.meta.author", "作者 {0}" },
            { "blueprint.card.meta.version", "版本 {0}" },
            { "blueprint.card.meta.license", "许可 {0}" },
            { "blueprint.card.no_file", "找不到蓝图文件：{0}" },
            { "link.card.locate", "定位" },
            { "link.card.located", "已定位" },
            { "link.focus.failed", "目标不在当前行星，无法在当前视角聚焦。" },
            { "blueprint.card.bad_file", "蓝图文件无法读取或已损坏。" },
            { "blueprint.card.open_failed", "无法打开蓝图浏览器（当前界面不允许或蓝图界面未就绪）。" },
            { "blueprint.card.paste_unavailable", "尚未解锁蓝图粘贴，或当前状态不允许粘贴。" },
            { "blueprint.card.paste_failed", "粘贴模式未启动（可能未解锁蓝图、或当前星球不能建造）。" },
            { "blueprint.card.not_in_game", "不在游戏内，无法操作蓝图。" },
            { "model.label", "模型" },
            { "settings.tab.title", "DallaTor" },
            { "tab.title", "DallaTor" },
            { "model.page.title", "供应商与模型" },
            { "model.provider.title", "供应商" },
            { "model.provider.empty", "还没有供应商" },
            { "model.provider.missing", "先添加一个供应商" },
            { "model.provider.none", "没有供应商" },
            { "model.provider.preset", "预设供应商" },
            { "model.provider.custom", "自定义…" },
            { "model.provider.custom_hint", "自定义供应商：填供应商 ID 和 API 地址后点 + 添加" },
            { "model.provider.exists", "「{0}」已在列表中" },
            { "model.provider.picked", "已选择 {0}；点 + 添加" },
            { "model.provider.id.placeholder", "供应商 ID" },
            { "model.provider.id_required", "请输入供应商 ID（如 openai）" },
            { "model.provider.id_invalid", "供应商 ID 只能包含字母、数字、点、下划线和短横线" },
            { "model.provider.duplicate", "这个供应商已经存在" },
            { "model.provider.added", "已添加：填写 API 密钥，再添加至少一个模型" },
            { "model.provider.keep_one", "至少保留一个供应商" },
            { "model.provider.deleted", "已删除供应商，点「应用设置」生效" },
            { "model.provider.delete", "删除" },
            { "model.api_key.label", "API 密钥" },
            { "model.api_key.placeholder", "粘贴 API 密钥" },
            { "model.api_key.placeholder_set", "已配置，留空不修改" },
            { "model.base_url.label", "API 地址" },
            { "model.base_url.placeholder", "留空使用默认地址" },
            { "model.test.button", "检测" },
            { "model.test.busy", "检测中…" },
            { "model.test.loading", "正在检测 Key…" },
            { "model.test.ok", "Key 可用 · {0} ms" },
            { "model.test.failed", "检测失败" },
            { "model.test.timeout", "检测超时，请检查网络后重试" },
            { "model.test.offline", "连接 sidecar 后才能检测 Key" },
            { "model.test.need_key", "先填写 API Key" },
            { "model.test.need_base_url", "未知供应商需要先填写 API 地址" },
            { "model.test.not_ready", "连接未就绪，暂时无法检测" },
            { "model.catalog.button", "获取可用模型" },
            { "model.catalog.busy", "获取中…" },
            { "model.catalog.title", "可用模型" },
            { "model.catalog.title_with", "可用模型 · {0}" },
            { "model.catalog.add", "+ 添加" },
            { "model.catalog.added", "已添加" },
            { "model.catalog.empty", "没有可用模型" },
            { "model.catalog.empty_hint", "没有获取到模型，检查 API 地址/密钥后重试" },
            { "model.catalog.count_hint", "共 {0} 个 · 点击「+ 添加」加入当前供应商" },
            { "model.catalog.loading", "正在获取「{0}」的可用模型…" },
            { "model.catalog.timeout", "获取可用模型超时，请检查 sidecar/网络后重试" },
            { "model.catalog.failed", "获取可用模型失败：{0}；可在「模型 ID」手动填写后点 +" },
            { "model.catalog.done", "已获取 {0} 个可用模型；点「+ 添加」加入当前供应商" },
            { "model.catalog.done_base_url", "已获取 {0} 个可用模型；API 地址已补全为 {1}" },
            { "model.catalog.offline", "连接 sidecar 后才能获取可用模型" },
            { "model.catalog.need_base_url", "未知供应商需要先填写 API 地址，才能获取模型列表" },
            { "model.catalog.not_ready", "连接未就绪，暂时无法获取模型列表" },
            { "model.catalog.model_added", "已添加「{0}」；点「应用设置」保存" },
            { "model.id.placeholder", "模型 ID" },
            { "model.id.required", "请输入模型 ID（如 gpt-4o）" },
            { "model.duplicate", "这个模型已经存在" },
            { "model.added", "已添加模型，点模型行设为当前" },
            { "model.active", "当前模型已选，点「应用设置」生效" },
            { "model.empty", "还没有模型，请在下方添加" },
            { "model.current", "当前" },
            { "model.count", "{0} 个" },
            { "model.none_hint", "至少添加一个模型，否则无法选择" },
            { "model.hint.save", "点「应用设置」保存修改" },
            { "model.hint.select", "点模型行设为当前模型" },
            { "model.status.offline", "未连接 sidecar（编辑器预览）" },
            { "model.status.ready", "已连接 sidecar · {0} 个供应商" },
            { "model.status.need_key", "尚未配置 API 密钥" },
            { "model.save.offline", "sidecar 未连接" },
            { "model.save.no_provider", "没有可保存的供应商" },
            { "model.save.provider_no_model", "供应商「{0}」还没有模型，先添加至少一个" },
            { "model.save.provider_no_url", "未知供应商「{0}」需要填写 API 地址" },
            { "model.save.not_sent", "sidecar 未连接，配置未发送" },
            { "model.save.submitted", "已提交，等待 sidecar 确认…" },
            { "settings.version.connected", "{0} · 已连接" },
            { "settings.version.offline", "未连接" },
            { "settings.version.protocol", "v{0}" },
            { "settings.keys.action.hotkey", "打开 / 关闭聊天窗" },
            { "settings.keys.action.send", "发送消息" },
            { "settings.keys.action.newline", "换行" },
            { "settings.keys.capturing", "按下按键…" },
            { "settings.keys.conflict", "已被「{0}」使用" },
            { "settings.keys.saved", "已保存：{0}" },
            { "settings.keys.col.function", "功能" },
            { "settings.keys.col.key", "按键" },
            { "settings.keys.col.set", "设置按键" },
            { "settings.tools.chip.kb", "知识库" },
            { "settings.tools.chip.bp", "蓝图" },
            { "settings.tools.chip.other", "其他" },
            { "settings.tools.chip.mod", "mod" },
            { "settings.tools.group.read", "游戏读取" },
            { "settings.tools.group.write", "游戏写入" },
            { "settings.tools.group.kb", "知识库" },
            { "settings.tools.group.bp", "蓝图" },
            { "settings.tools.group.third", "mod" },
            { "settings.tools.group.other", "其他" },
            { "settings.sessions.count", "共 {0} 个会话 · {1} 个存档" },
            { "settings.sessions.group.meta", "{0} 个会话 · {1}" },
            { "settings.sessions.row.meta", "{0} 条 · {1}" },
            { "settings.sessions.current", "当前" },
            { "settings.sessions.active", "使用中" },
            { "settings.sessions.untitled", "未命名会话" },
            { "settings.sessions.export", "导出" },
            { "settings.sessions.rename", "重命名" },
            { "settings.sessions.delete", "删除" },
            { "settings.sessions.export.ok", "已导出到 {0}" },
            { "settings.sessions.export.empty", "这个会话还没有消息" },
            { "settings.sessions.export.failed", "导出失败（{0}）" },
            { "settings.sessions.delete.title", "删除会话" },
            { "settings.sessions.delete.body", "确定删除「{0}」？删除后无法恢复。" },
            { "settings.sessions.delete.busy", "正在回答，暂时不能删除会话" },
            { "settings.sessions.delete.failed", "删除失败（{0}）" },
            { "settings.sessions.rename.done", "已重命名" },
            { "settings.sessions.rename.placeholder", "输入新标题后回车" },
            { "settings.sessions.offline", "未连接 sidecar，无法读取会话索引" },
            { "settings.sessions.empty", "还没有会话" },
            { "settings.cancel", "取消" },
            { "settings.tools.count", "共 {0} 个工具 · {1} 个已关闭" },
            { "settings.tools.access.readonly", "只读" },
            { "settings.tools.access.limited", "受限" },
            { "settings.tools.access.takeover", "接管" },
            { "settings.tools.state.on", "开" },
            { "settings.tools.state.off", "关" },
            { "settings.tools.toggle", "开关" },
            { "settings.tools.empty", "还没有工具数据" },
            { "settings.tools.mod.legend", "开关决定 AI 能否发现并操作这个 mod；点右侧档位标签切换它的权限（默认受限）。" },
            { "settings.tools.mod.count", "共 {0} 个 mod · {1} 个已启用" },
            { "settings.tools.mod.empty", "没有检测到其他 mod" },
            { "settings.tools.mod.adapter.none", "适配器：未创建（只能读配置）" },
            { "settings.tools.mod.adapter.builtin", "适配器：内置 · {0} 个工具" },
            { "settings.tools.mod.adapter.bundled", "适配器：随包 · {0} 个工具" },
            { "settings.tools.mod.adapter.external", "适配器：手写 · {0} 个工具" },
            { "settings.tools.mod.adapter.ai", "适配器：AI 生成 · {0} 个工具" },
            { "settings.tools.mod.adapter.mismatch", "适配器：版本不匹配（已禁用）" },
            { "settings.tools.mod.adapter.invalid", "适配器：文件无效（已禁用）" },
            { "settings.tools.mod.adapter.unavailable", "插件加载失败，无法操作" },
            { "settings.tools.saved", "下一回合生效" },
            { "settings.tools.source", "由 {0} 提供" },
            { "tool.name.game_get_overview", "存档概览" },
            { "tool.name.game_get_player", "玩家状态" },
            { "tool.name.game_get_planet", "行星状态" },
            { "tool.name.game_get_power", "电力状态" },
            { "tool.name.game_get_research", "研究状态" },
            { "tool.name.game_get_production", "实际产出" },
            { "tool.name.game_get_entity", "建筑详情" },
            { "tool.name.game_get_entities", "建筑列表" },
            { "tool.name.game_get_progress", "进度阶段" },
            { "tool.name.game_capture_view", "截图" },
            { "tool.name.game_analyze_area", "产线分析" },
            { "tool.name.game_render_layout", "布局图" },
            { "tool.name.game_copy_blueprint", "存为蓝图" },
            { "tool.name.game_generate_blueprint", "生成蓝图" },
            { "tool.name.game_trace_line", "产线拓扑" },
            { "tool.name.game_get_planets", "星球一览" },
            { "tool.name.game_get_logistics", "星际物流" },
            { "tool.name.kb_search", "知识库检索" },
            { "tool.name.kb_get", "知识库查询" },
            { "tool.name.kb_recipe_tree", "配方树" },
            { "tool.name.kb_plan", "量化计算" },
            { "tool.name.run_script", "脚本" },
            { "tool.name.game_export_prototypes", "建立知识库" },
            { "tool.name.blueprint_generate", "生成蓝图" },
            { "tool.name.blueprint_save", "保存蓝图" },
            { "tool.name.blueprint_search", "搜索蓝图" },
            { "tool.name.blueprint_info", "蓝图详情" },
            { "tool.name.blueprint_fs", "蓝图文件" },
            { "tool.name.wiki_search", "百科检索" },
            { "tool.name.wiki_page", "百科页面" },
            { "tool.name.ask_user", "向玩家提问" },
            { "tool.name.ui_ask_user", "向玩家提问" },
            { "tool.name.game_place_marker", "放置标记" },
            { "tool.name.game_open_panel", "打开面板" },
            { "tool.name.game_set_research", "切换研究" },
            { "tool.name.game_drop_item", "丢弃物品" },
            { "tool.name.game_set_recipe", "更换配方" },
            { "tool.name.game_set_assembler_batch", "批量配方" },
            { "tool.name.game_storage_set_filter", "存储过滤" },
            { "tool.name.game_storage_set_limit", "存储上限" },
            { "tool.name.game_storage_move", "移库" },
            { "tool.name.game_storage_deposit", "存入存储" },
            { "tool.name.game_storage_withdraw", "从存储取出" },
            { "tool.name.game_feed_input", "投料" },
            { "tool.name.game_tether_add", "方位指示" },
            { "tool.name.game_tether_clear", "清除方位" },
            { "tool.name.game_tether_list", "方位列表" },
            { "tool.name.game_take_output", "取成品" },
            { "tool.name.game_undo_last_write", "撤销写操作" },
            { "chat.conversation.time.just_now", "刚刚" },
            { "chat.conversation.time.minutes", "{0}分钟" },
            { "chat.conversation.time.hours_tenths", "{0}.{1}小时" },
            { "chat.conversation.time.hours", "{0}小时" },
            { "chat.conversation.current", "当前会话" },
            { "chat.conversation.new", "新会话" },
            { "chat.index.expand_more", "展开其余 {0} 条记录" },
            { "chat.index.title_placeholder", "会话标题" },
            { "reply.footer.copy", "点击复制" },
            { "ask.review.title", "请确认你的回答" },
            { "plugin.hint.launch_failed", "准备 sidecar 失败：{0}" },
            { "plugin.connected", "已连接 sidecar（会话 {0}，模型 {1}）" },
            { "plugin.status.retrying", "重试中…" },
            { "plugin.status.reading", "正在读取{0}…" },
            { "plugin.status.debugging", "调试中…" },
            { "plugin.status.debug_failed", "调试失败" },
            { "plugin.error", "[警告] 错误 [{0}] {1}" },
            { "plugin.error.unknown", "未知错误" },
            { "plugin.tool.not_ready", "工具执行器尚未初始化" },
            { "plugin.tool.done", "完成" },
            { "plugin.regenerate.failed_delete", "重新推理失败（无法删除旧回答：{0}）。" },
            { "plugin.regenerate.offline", "重新推理失败（连接未就绪）。" },
            { "plugin.regenerate.changed", "重新推理失败（连接状态已变化）。" },
            { "plugin.withdraw.failed", "撤回未写入会话（{0}）；重进存档可能仍会出现这条对话。" },
            { "plugin.withdraw.offline", "撤回未同步到会话（连接未就绪）；重进存档可能仍会出现这条对话。" },
            { "plugin.compaction_undo.offline", "撤销压缩失败（连接未就绪）。" },
            { "plugin.compaction_undo.changed", "撤销压缩失败（连接状态已变化）。" },
            { "plugin.send.offline", "尚未连接到 sidecar，消息未发送。" },
            { "plugin.send.changed", "发送失败（连接状态已变化）。" },
            { "plugin.debug.usage", "[调试] 用法：\n  !tools\n  !tool <工具名> <JSON 参数>\n例如：!tool game_get_power {}" },
            { "plugin.debug.name_required", "[调试] 工具名不能为空，且不能超过 128 个字符。" },
            { "plugin.debug.args_invalid", "[调试] 参数必须是 JSON 对象：\n{0}" },
            { "plugin.debug.offline", "[调试] 尚未连接到 sidecar，请求未发送。" },
            { "plugin.debug.send_failed", "[调试] 发送失败（连接状态已变化）。" },
            { "plugin.debug.busy_stream", "[调试] 当前正在回答，等本轮结束后再执行。" },
            { "plugin.debug.busy_request", "[调试] 已有一个调试请求在跑，等它返回后再执行。" },
            { "plugin.debug.sent", "[调试] {0}\n参数：{1}\n等待返回…" },
            { "plugin.debug.catalog", "[调试] 工具目录（{0}）" },
            { "plugin.debug.catalog_pending", "（尚未收到 ready.payload.toolCatalog；连接成功后会自动刷新）" },
            { "plugin.debug.bad_result", "[调试] 收到无法解析的 tool_debug_result。" },
            { "plugin.debug.call_failed", "[调试] {0}\n错误：[{1}] {2}" },
            { "plugin.debug.head", "[调试] {0} · {1}ms · {2}" },
            { "plugin.debug.ok", "成功" },
            { "plugin.debug.fail", "失败" },
            { "plugin.debug.game", "游戏侧" },
            { "plugin.debug.args", "参数：{0}" },
            { "plugin.debug.error", "错误：[{0}] {1}" },
            { "plugin.debug.result", "返回值：" },
            { "plugin.debug.visible", "模型可见：" },
            { "plugin.debug.image", "图片：{0} {1}×{2} · {3} bytes（base64 已省略）" },
            { "plugin.debug.truncated", "（结果已截断）" },
            { "plugin.debug.clip", "…（截断）" },
            { "plugin.debug.cancelled", "[调试] 连接断开，未完成的调试请求已取消。" },

            // ===== link cards =====
            { "link.card.building", "建筑 #{0}" },
            { "link.card.no_power", "未供电" },
            { "link.card.status.working", "正常运转" },
            { "link.card.status.low_power", "电力不足" },
            { "link.card.status.stopped", "停止运转" },
            { "link.card.status.output_full", "产物堆积" },
            { "link.card.status.no_input", "缺少原材料" },
            { "link.card.status.idle", "待机" },
            { "link.card.status.no_vein", "缺少矿脉" },
            { "link.card.status.no_ammo", "缺少弹药" },
            { "link.card.status.fighting", "交战中" },
            { "link.card.status.no_orbit", "无可用轨道" },
            { "link.card.status.no_bullet", "缺少弹射物" },
            { "link.card.status.firing", "发射中" },
            { "link.card.status.no_rocket", "缺少火箭" },
            { "link.card.status.charging", "充能中" },
            { "link.card.status.cooling", "冷却中" },
            { "link.card.status.stacking", "堆叠中" },
            { "link.card.status.unstacking", "拆包中" },
            { "link.card.status.waiting_cargo", "等待货物" },
            { "link.card.status.idle_inserter", "待机中" },
            { "link.card.status.sending", "运送中" },
            { "link.card.status.waiting_unload", "等待卸货" },
            { "link.card.status.returning", "返回中" },
            { "link.card.status.pick_broken", "输入端失效" },
            { "link.card.status.insert_broken", "输出端失效" },
            { "link.card.status.link_broken", "连接失效" },
            { "link.card.status.no_spray", "缺少增产剂" },
            { "link.card.status.meet", "满足" },
            { "link.card.status.not_meet", "不满足" },
            { "link.card.status.no_fuel", "需要燃料" },
            { "link.card.status.overload", "无法负荷" },
            { "link.card.productive", "额外产出" },
            { "link.card.speedup", "加速生产" },
            { "link.card.splitter.inout", "输入/输出" },
            { "link.card.splitter.in", "输入" },
            { "link.card.splitter.out", "输出" },
            { "link.card.splitter.none", "未连接" },
            { "link.card.splitter.in_priority", "输入优先" },
            { "link.card.splitter.out_priority", "输出优先" },
            { "link.card.port", "{0}号接口. {1}" },
            { "link.card.empty_slot", "空栏位" },
            { "link.card.empty", "空" },
            { "link.card.storage.local_demand", "本地需求" },
            { "link.card.storage.local_supply", "本地供应" },
            { "link.card.storage.remote_supply", "星际供应" },
            { "link.card.storage.remote_demand", "星际需求" },

            { "link.card.assembler", "生产速度: {0:0.0}/min\n电力: {1}\n增产效果: +{2:0.0}% {3}\n状态: {4}" },
            { "link.card.production", "生产速度: {0:0.0}/min\n电力: {1}\n状态: {2}" },
            { "link.card.belt", "线路: #{0}\n线路节点数: {1}\n线路货物数: {2}\n区间: [{3},{4}]@{5}" },
            { "link.card.inserter", "电力: {0}\n状态: {1}\n长度: {2:0.#}格\n速度: {3:0.00}往返/秒" },
            { "link.card.monitor", "每分钟流量: {0:0.0}\n目标流量: {1:0.0} 个\n监测条件: {2}" },
            { "link.card.spray", "电力: {0}\n状态: {1}\n储量: {2}" },
            { "link.card.dispenser", "向伊卡洛斯回收 - 回收所有类型\n电力: {0}\n配送运输机数量: {1}/{2}" },
            { "link.card.powergen", "功率: {0}\n电网负荷: {1}\n状态: {2}" },
            { "link.card.powernode", "电网 #{0}\n发电性能: {1}\n耗电需求: {2}\n实际发电: {3}" },
            { "link.card.powernode.id", "电网 #{0}" },
            { "link.card.turret", "电力: {0}\n状态: {1}\n射速: {2:0.##}/s" },
            { "link.card.field", "电力: {0}\n支撑力: {1:0.00}%\n全球填充度: {2:0.00}%" },
            { "link.card.rate_per_min", "电力: {0}\n状态: {1}\n射速: {2:0.0}/分钟" },
            { "link.card.piler", "电力: {0}\n状态: {1}" },
            { "link.card.tank", "{0} 储量: {1}/{2}" },
            { "link.card.fractionator", "电力: {0}\n状态: {1}\n产物: {2}" },
            { "link.card.fractionator.none", "无" }
        };

        /// <summary>
        /// Maps language codes to tables and is consulted by ResolveTable on every lookup. It must
        /// stay declared after ZhCn: static field initializers run in textual order, so moving it
        /// above would store null for zh-CN. ResolveTable would then return that null and the
        /// lookup would throw NullReferenceException. To add a language, add a dictionary with the
        /// same keys and an entry here under the exact code, since matching is case-sensitive; keys
        /// it lacks still resolve through ZhCn.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Tables =
            new Dictionary<string, Dictionary<string, string>>
        {
            { "zh-CN", ZhCn }
        };
    }
}
