/*
 * Reads the result of undoing a compaction for one save key and compaction id. Parse always
 * returns an object: on a null payload, or when keys are missing, Ok and MayRecompact stay false,
 * Removed stays 0 and the strings stay null.
 */
using DallaTor.Common.Json;

namespace DallaTor.Common.Protocol {
    public sealed class HistoryCompactionUndoneInfo {
        public string SaveKey { get; private set; }
        public string CompactionId { get; private set; }
        public bool Ok { get; private set; }
        public int Removed { get; private set; }
        public string Error { get; private set; }
        public bool MayRecompact { get; private set; }

        public static HistoryCompactionUndoneInfo Parse(JsonValue payload) {
            var info = new HistoryCompactionUndoneInfo();
            if (payload == null || payload.IsNull) {
                return info;
            }
            info.SaveKey = payload["saveKey"].AsString(null);
            info.CompactionId = payload["compactionId"].AsString(null);
            info.Ok = payload["ok"].AsBool(false);
            info.Removed = payload["removed"].AsInt(0);
            info.Error = payload["error"].AsString(null);
            info.MayRecompact = payload["mayRecompact"].AsBool(false);
            return info;
        }
    }
}
