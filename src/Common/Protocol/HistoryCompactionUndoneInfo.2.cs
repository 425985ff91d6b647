/*
 * Reads the outcome of undoing a history compaction from a JSON payload into a read-only record
 * that only Parse fills.
 */
using DallaTor.Common.Json;
namespace DallaTor.Common.Protocol
{
    public sealed class HistoryCompactionUndoneInfo
    {
        public string SaveKey { get; private set; }
        public string CompactionId { get; private set; }
        public bool Ok { get; private set; }
        public int Removed { get; private set; }
        public string Error { get; private set; }
        public bool MayRecompact { get; private set; }
        public static HistoryCompactionUndoneInfo Parse(JsonValue payload)
        {
            // A null or JSON-null payload still returns a record, with Ok false and Removed 0, so
            // callers can skip a null check.
            HistoryCompactionUndoneInfo info = new HistoryCompactionUndoneInfo();
            if (payload == null || payload.IsNull)
            {
                return info;
            }
            info.SaveKey = payload["saveKey"].AsString(null);
            info.CompactionId = payload["compactionId"].AsString(null);
            // Ok defaults to false, so a payload without the flag reads as a failed undo.
            info.Ok = payload["ok"].AsBool(false);
            info.Removed = payload["removed"].AsInt(0);
            info.Error = payload["error"].AsString(null);
            info.MayRecompact = payload["mayRecompact"].AsBool(false);
            return info;
        }
    }
}
