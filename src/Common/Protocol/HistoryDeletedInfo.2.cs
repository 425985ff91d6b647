/*
 * Reads the result of deleting history for a save key: a success flag, the removed count, an
 * error, and a text field that Parse requests with an empty-string default.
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
            HistoryDeletedInfo info = new HistoryDeletedInfo();
            // A null or JSON-null payload gives Ok false, Removed zero and null strings.
            if (payload == null || payload.IsNull) {
                return info;
            }
            info.SaveKey = payload["saveKey"].AsString();
            info.Text = payload["text"].AsString(string.Empty);
            info.Ok = payload["ok"].AsBool();
            info.Removed = payload["removed"].AsInt();
            info.Error = payload["error"].AsString();
            return info;
        }
    }
}
