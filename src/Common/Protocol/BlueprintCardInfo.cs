/*
 * Turns a JSON payload describing a blueprint into a card object and derives a title for display.
 * Parse fills each field from a named key, using null for missing strings and 0 for missing
 * numbers. It returns an empty card when the payload is null or JSON null. DisplayTitle then
 * prefers the parsed name over the file name.
 */
using System;
using DallaTor.Common.Json;

namespace DallaTor.Common.Protocol {
    public sealed class BlueprintCardInfo {
        public string Path { get; private set; }
        public string ConversationId { get; private set; }
        public string RelPath { get; private set; }
        public string FileName { get; private set; }
        public string Name { get; private set; }
        public string Item { get; private set; }
        public int ItemId { get; private set; }
        public double Rate { get; private set; }
        public int Buildings { get; private set; }
        public int Width { get; private set; }
        public int Height { get; private set; }
        public string Author { get; private set; }
        /// <summary>
        /// CreatedAt is the only property with a public setter, and Parse never assigns it, so it
        /// stays null unless a caller sets it after parsing.
        /// </summary>
        public string CreatedAt { get; set; }
        public string Version { get; private set; }
        public string Attributes { get; private set; }
        public string Description { get; private set; }
        public string Source { get; private set; }
        public string License { get; private set; }
        public string Repository { get; private set; }

        /// <summary>
        /// Falls back in order: Name, then FileName with a trailing ".txt" removed
        /// case-insensitively, then a fixed default text. Example: FileName "Smelter.TXT" with no
        /// Name gives "Smelter"; "a.json" is returned unchanged.
        /// </summary>
        public string DisplayTitle {
            get {
                if (!string.IsNullOrEmpty(Name)) {
                    return Name;
                }
                string f = FileName;
                if (string.IsNullOrEmpty(f)) {
                    return "蓝图";
                }
                return f.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)
                    ? f.Substring(0, f.Length - 4)
                    : f;
            }
        }

        /// <summary>
        /// Never returns null, so callers that filter cards must test fields such as FileName or
        /// Path rather than the reference itself.
        /// </summary>
        public static BlueprintCardInfo Parse(JsonValue payload) {
            var card = new BlueprintCardInfo();
            if (payload == null || payload.IsNull) {
                return card;
            }
            card.Path = payload["path"].AsString(null);
            card.ConversationId = payload["conversationId"].AsString(null);
            card.RelPath = payload["relPath"].AsString(null);
            card.FileName = payload["fileName"].AsString(null);
            card.Name = payload["name"].AsString(null);
            card.Item = payload["item"].AsString(null);
            card.ItemId = payload["itemId"].AsInt(0);
            card.Rate = payload["rate"].AsDouble(0);
            card.Buildings = payload["buildings"].AsInt(0);
            card.Width = payload["width"].AsInt(0);
            card.Height = payload["height"].AsInt(0);
            card.Author = payload["author"].AsString(null);
            card.Version = payload["version"].AsString(null);
            card.Attributes = payload["attributes"].AsString(null);
            card.Description = payload["description"].AsString(null);
            card.Source = payload["source"].AsString(null);
            card.License = payload["license"].AsString(null);
            card.Repository = payload["repository"].AsString(null);
            return card;
        }
    }
}
