/*
 * Turns tool identifiers into Chinese display labels for the UI. The identifier itself is never
 * changed, so callers keep using the original string for anything other than display.
 */
using UnityEngine;
using UnityEngine.UI;

namespace DallaTor.UI
{
    /// <summary>
    /// 工具英文代号 → 中文名（仅呈现，不动服务端 ID）。
    /// </summary>
    public static class ToolNames
    {
        /// <summary>
        /// Null or empty input gets a generic label meaning "tool". Any identifier not listed falls
        /// through to default and is shown as given, so a new tool still shows its raw name until a
        /// case is added here.
        /// </summary>
        public static string Label(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return "工具";
            }

            // Matching is exact and case-sensitive: "GAME_GET_PLAYER" does not match
            // "game_get_player" and is returned unchanged.
            switch (name)
            {
                case "game_get_overview":
                    return "存档概览";
                case "game_get_player":
                    return "玩家状态";
                case "game_get_planet":
                    return "行星状态";
                case "game_get_power":
                    return "电力状态";
                case "game_get_research":
                    return "研究状态";
                case "game_get_production":
                    return "实际产出";
                case "game_get_entity":
                    return "建筑详情";
                case "game_get_entities":
                    return "建筑列表";
                case "game_get_progress":
                    return "进度阶段";
                case "game_capture_view":
                    return "截图";
                case "game_analyze_area":
                    return "产线分析";
                case "game_render_layout":
                    return "布局图";
                case "game_copy_blueprint":
                    return "存为蓝图";
                // Shares its label with blueprint_generate further down, so these two identifiers
                // look the same on screen.
                case "game_generate_blueprint":
                    return "生成蓝图";
                case "game_trace_line":
                    return "产线拓扑";
                case "game_get_planets":
                    return "星球一览";
                case "game_get_logistics":
                    return "星际物流";
                case "kb_search":
                    return "知识库检索";
                case "kb_get":
                    return "知识库查询";
                case "kb_recipe_tree":
                    return "配方树";
                case "kb_plan":
                    return "量化计算";
                case "run_script":
                    return "脚本";
                // The label for this exporter means building the knowledge base. It sits among the
                // kb_ entries, not with the other game_ tools.
                case "game_export_prototypes":
                    return "建立知识库";
                case "blueprint_generate":
                    return "生成蓝图";
                case "blueprint_save":
                    return "保存蓝图";
                case "blueprint_search":
                    return "搜索蓝图";
                case "blueprint_info":
                    return "蓝图详情";
                case "blueprint_fs":
                    return "蓝图文件";
                case "wiki_search":
                    return "百科检索";
                case "wiki_page":
                    return "百科页面";
                default:
                    return name;
            }
        }
    }
}
