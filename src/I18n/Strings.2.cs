/*
 * Holds the UI texts as key-to-format tables and resolves them through Get, which tries the table
 * chosen by GameRefs.LanguageCode, then the zh-CN table, then shows the key itself. Tables maps
 * language codes to tables and holds only zh-CN, so every code resolves to the Chinese texts. A
 * new language needs a dictionary with the same keys, added to Tables under the code LanguageCode
 * produces, such as "en-US".
 */
using System.Collections.Generic;
using DallaTor.Game;

namespace DallaTor.I18n
{
    internal static class Strings
    {
        /// <summary>
        /// Values containing {0} or {1} are composite format strings filled from Get's args; for
        /// example, "save.bound" takes the save name and the restored history count. A literal
        /// brace in a value would need doubling once args are passed.
        /// </summary>
        private static readonly Dictionary<string, string> ZhCn = new Dictionary<string, string>
        {
            { "title",                    "工业机甲终端" },
            { "status.connecting",        "连接中…" },
            { "status.handshaking",       "握手中…" },
            { "status.ready",             "就绪" },
            { "status.regenerating",      "重新推理…" },
            { "status.thinking",          "思考中…" },
            { "status.tools",             "调用工具…" },
            { "status.backoff",           "重连中…" },
            { "status.disconnected",      "未连接" },
            { "input.placeholder",        "按 Enter 或点击此处输入…" },
            { "key.placeholder",          "粘贴 DeepSeek API Key 后回车…" },
            { "key.prompt",               "尚未配置 API Key。请把 DeepSeek 的 API Key 粘贴到下面并回车。\n输入内容不会显示在屏幕上，也不会写入聊天记录；它只保存在本机 sidecar 的数据目录里。" },
            { "key.saved",                  "API Key 已保存，可以开始提问了。" },
            { "key.invalid",                "API Key 被服务端拒绝，请检查后重新输入。" },
            { "key.unreachable",            "无法连通 DeepSeek，请检查网络后重试。" },
            { "status.needkey",           "待配置" },
            { "save.bound",               "已绑定存档「{0}」的对话（恢复 {1} 条历史）。" },
            { "save.bound.nocount",       "已绑定存档「{0}」的对话。" },
            { "save.new",                 "已为存档「{0}」开启新对话。" },
            { "save.unbound",             "已离开存档，对话暂时解绑。" },
            { "welcome",                  "我是伊卡洛斯·贰。可以问我《戴森球计划》的机制、产线排布、或者卡住了该先修什么。" },
            { "chat.index.empty",         "暂无提问" },
            { "chat.index.delete.tip",    "删除" },
            { "hint.disconnected",        "未连接到 sidecar。请检查 BepInEx 日志，或改用 LaunchMode=connectOnly 自行启动。" },
            { "hint.conflict",            "提示：{0}" },
            { "settings.tip.title",       "设置" },
            { "settings.tip.text",        "打开设置，切换模型 / 配置 API 密钥" },
            { "system",                   "系统" },
            { "you",                      "你" },
            { "agent",                    "助手" },
            { "thinking.title",           "思考" },
            { "thinking.title.streaming", "思考中…" },
            { "thinking.level.off",       "关闭" },
            { "thinking.level.high",      "高" },
            { "thinking.level.max",       "最高" },
            { "loading.running",          "终端运行中…" },
            { "loading.done",             "已完成" },
            { "tool.title",               "工具 · {0}" },
            { "tool.name",                "工具" },
            { "tool.running",             "读取中…" },
            { "tool.ok",                  "完成" },
            { "tool.failed",              "失败" },
            { "tool.args",                "参数" },
            { "tool.result",              "结果" },
            { "reply.time",               "游戏时间 {0}" },
            { "reply.copy",               "复制" },
            // 蓝图卡片
            { "blueprint.card.name",                 "蓝图" },
            { "blueprint.card.view",                 "查看" },
            { "blueprint.card.paste",                "使用" },
            { "blueprint.card.meta.created",         "创建 {0}" },
            { "blueprint.card.no_description",       "暂无介绍" },
            { "blueprint.card.thumb",                "蓝图" },
            { "blueprint.card.unknown_author",       "未知作者" },
            { "blueprint.card.unknown_date",         "未知日期" },
            { "blueprint.card.unknown_version",      "未标注" },
            { "blueprint.card.source.generated",     "生成" },
            { "blueprint.card.source.downloaded",    "下载" },
            { "blueprint.card.source.copied",        "复制" },
            { "blueprint.card.source.written",       "保存" },
            { "blueprint.card.meta.rate",            "产量 {0}/min" },
            { "blueprint.card.meta.buildings",       "{0} 台" },
            { "blueprint.card.meta.size",            "{0}×{1}" },
            { "blueprint.card.meta.author",          "作者 {0}" },
            { "blueprint.card.meta.version",         "版本 {0}" },
            { "blueprint.card.meta.license",         "许可 {0}" },
            { "blueprint.card.no_file",              "找不到蓝图文件：{0}" },
            { "blueprint.card.bad_file",             "蓝图文件无法读取或已损坏。" },
            { "blueprint.card.open_failed",          "无法打开蓝图浏览器（当前界面不允许或蓝图界面未就绪）。" },
            { "blueprint.card.paste_unavailable",    "尚未解锁蓝图粘贴，或当前状态不允许粘贴。" },
            { "blueprint.card.paste_failed",         "粘贴模式未启动（可能未解锁蓝图、或当前星球不能建造）。" },
            { "blueprint.card.not_in_game",          "不在游戏内，无法操作蓝图。" },
            { "model.label",              "模型" },
            { "model.none",               "未配置" },
            { "model.switched",           "模型：{0}" },
        };

        /// <summary>
        /// This map only decides which table is tried first; ZhCn remains Get's last fallback
        /// whatever the map holds.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Tables =
            new Dictionary<string, Dictionary<string, string>>
            {
                { "zh-CN", ZhCn },
            };

        public static string Get(string key, params object[] args)
        {
            string format;
            // A key missing from both tables is used as its own format, so Get("no.such.key")
            // returns "no.such.key".
            if (!ResolveTable().TryGetValue(key, out format)
                && !ZhCn.TryGetValue(key, out format))
                format = key;
            // Without args the format is returned untouched, placeholders included, so
            // Get("save.bound") yields the text with a literal {0}. With args, string.Format fills
            // the placeholders and throws FormatException if a placeholder index exceeds the args
            // given.
            return args == null || args.Length == 0 ? format : string.Format(format, args);
        }

        private static Dictionary<string, string> ResolveTable()
        {
            // LanguageCode is read on every call, so an in-game language switch takes effect on
            // the next Get. "unknown", "lcid-N" and any code without a table fall back to ZhCn.
            string code = GameRefs.LanguageCode;
            Dictionary<string, string> table;
            if (!string.IsNullOrEmpty(code) && Tables.TryGetValue(code, out table))
                return table;
            return ZhCn;
        }
    }
}
