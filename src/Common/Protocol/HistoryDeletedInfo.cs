/*
 * Reads the result of deleting history text for a save key, giving a success flag, a removed count
 * and any error. Parse never returns null. Text defaults to an empty string when its key is
 * missing, but stays null when the payload itself is null.
 */
using DallaTor.Common.Json;

namespace DallaTor.Common.Protocol {
    public sealed class HistoryDeletedInfo {
        public string SaveKey { get; private set; }
        public string Text { get; private set; }
        public bool Ok { get; private set; }
        public int Removed { get; private set; }
        public string Error { get; private set; }

        public static HistoryDeletedInfo Parse(JsonValue payload) {
            var info = new HistoryDeletedInfo();
            if (payload == null || payload.IsNull) {
                return info;
            }
            info.SaveKey = payload["saveKey"].AsString(null);
            info.Text = payload["text"].AsString(string.Empty);
            info.Ok = payload["ok"].AsBool(false);
            info.Removed = payload["removed"].AsInt(0);
            info.Error = payload["error"].AsString(null);
            return info;
        }
    }
}
