/*
 * Turns tool ids from AI tool calls into display labels for tool-call cards. Label looks up a
 * fixed set of known ids, each mapped to the I18n key "tool.name." followed by the id itself.
 * Adding a tool therefore needs both a new case here and a matching key in the string tables.
 * Without the case, the raw id is shown even if a key exists.
 */
using DallaTor.I18n;

namespace DallaTor.UI
{
    /// <summary>
    /// Maps internal tool ids (snake_case, ASCII, used on the AI wire) to their
    /// localized display labels for tool-call cards. Internal ids and the
    /// corresponding I18n keys share the same name.
    ///
    /// Unknown ids fall back to the raw name.
    /// </summary>
    public static class ToolNames
    {
        /// <summary>
        /// Returns a label for one tool-call card; never returns null for a non-empty name, because
        /// an unmatched id comes back as-is (for example "foo_bar" yields "foo_bar").
        /// </summary>
        public static string Label(string name)
        {
            // A null or empty name gets the generic "tool.name" key instead of a per-tool key, so
            // the card still shows a heading rather than a blank.
            if (string.IsNullOrEmpty(name)) return Strings.Get("tool.name");
            // Matching is exact and case-sensitive, so "Kb_Search" or an id with stray spaces
            // falls through to the default and is shown raw.
            switch (name)
            {
                // ---- read ----
                case "game_get_overview":    return Strings.Get("tool.name.game_get_overview");
                case "game_get_player":      return Strings.Get("tool.name.game_get_player");
                case "game_get_planet":      return Strings.Get("tool.name.game_get_planet");
                case "game_get_power":       return Strings.Get("tool.name.game_get_power");
                case "game_get_research":    return Strings.Get("tool.name.game_get_research");
                case "game_get_production":  return Strings.Get("tool.name.game_get_production");
                case "game_get_entity":      return Strings.Get("tool.name.game_get_entity");
                case "game_get_entities":    return Strings.Get("tool.name.game_get_entities");
                case "game_get_progress":    return Strings.Get("tool.name.game_get_progress");
                case "game_capture_view":    return Strings.Get("tool.name.game_capture_view");
                case "game_analyze_area":    return Strings.Get("tool.name.game_analyze_area");
                case "game_render_layout":   return Strings.Get("tool.name.game_render_layout");
                case "game_copy_blueprint":  return Strings.Get("tool.name.game_copy_blueprint");
                case "game_generate_blueprint": return Strings.Get("tool.name.game_generate_blueprint");
                case "game_trace_line":      return Strings.Get("tool.name.game_trace_line");
                case "game_get_planets":     return Strings.Get("tool.name.game_get_planets");
                case "game_get_logistics":   return Strings.Get("tool.name.game_get_logistics");

                // ---- knowledge ----
                case "kb_search":            return Strings.Get("tool.name.kb_search");
                case "kb_get":               return Strings.Get("tool.name.kb_get");
                case "kb_recipe_tree":       return Strings.Get("tool.name.kb_recipe_tree");
                case "kb_plan":              return Strings.Get("tool.name.kb_plan");

                // ---- blueprints ----
                case "run_script":             return Strings.Get("tool.name.run_script");
                case "game_export_prototypes": return Strings.Get("tool.name.game_export_prototypes");
                case "blueprint_generate":   return Strings.Get("tool.name.blueprint_generate");
                case "blueprint_save":       return Strings.Get("tool.name.blueprint_save");
                case "blueprint_search":     return Strings.Get("tool.name.blueprint_search");
                case "blueprint_info":       return Strings.Get("tool.name.blueprint_info");
                case "blueprint_fs":         return Strings.Get("tool.name.blueprint_fs");

                // ---- wiki ----
                case "wiki_search":          return Strings.Get("tool.name.wiki_search");
                case "wiki_page":            return Strings.Get("tool.name.wiki_page");

                // ---- UI ----
                case "ask_user":             return Strings.Get("tool.name.ask_user");
                case "ui_ask_user":          return Strings.Get("tool.name.ui_ask_user");
                case "game_place_marker":    return Strings.Get("tool.name.game_place_marker");
                case "game_open_panel":      return Strings.Get("tool.name.game_open_panel");

                // ---- write ----
                case "game_set_research":    return Strings.Get("tool.name.game_set_research");
                case "game_drop_item":       return Strings.Get("tool.name.game_drop_item");
                case "game_set_recipe":      return Strings.Get("tool.name.game_set_recipe");
                case "game_set_assembler_batch":  return Strings.Get("tool.name.game_set_assembler_batch");
                case "game_storage_set_filter":   return Strings.Get("tool.name.game_storage_set_filter");
                case "game_storage_set_limit":    return Strings.Get("tool.name.game_storage_set_limit");
                case "game_storage_move":          return Strings.Get("tool.name.game_storage_move");
                case "game_storage_deposit":      return Strings.Get("tool.name.game_storage_deposit");
                case "game_storage_withdraw":     return Strings.Get("tool.name.game_storage_withdraw");
                case "game_feed_input":           return Strings.Get("tool.name.game_feed_input");
                case "game_tether_add":           return Strings.Get("tool.name.game_tether_add");
                case "game_tether_clear":         return Strings.Get("tool.name.game_tether_clear");
                case "game_tether_list":          return Strings.Get("tool.name.game_tether_list");
                case "game_take_output":          return Strings.Get("tool.name.game_take_output");
                case "game_undo_last_write":      return Strings.Get("tool.name.game_undo_last_write");

                // Unknown ids fall through to here, which lets new or external tools still show a
                // readable card without a translation entry.
                default: return name;
            }
        }
    }
}
