/*
 * Reads a JSON payload describing a compacted context into a read-only record. Parse is the only
 * way to fill it, because every setter is private.
 */
using DallaTor.Common.Json;
namespace DallaTor.Common.Protocol
{
    public sealed class ContextCompactedInfo
    {
        public string Summary { get; private set; }
        public string CompactionId { get; private set; }
        public long Timestamp { get; private set; }
        public int TokensBefore { get; private set; }
        public int EstimatedTokensAfter { get; private set; }
        public string Reason { get; private set; }
        public static ContextCompactedInfo Parse(JsonValue payload)
        {
            if (payload == null || payload.IsNull)
            {
                return null;
            }
            string summary = payload["summary"].AsString(null);
            // A missing or empty summary makes the payload count as unusable, so callers get null
            // rather than a record with no text.
            if (string.IsNullOrEmpty(summary))
            {
                return null;
            }
            // All other fields are optional and fall back to null or zero; for example, a payload
            // with only a summary yields TokensBefore 0.
            return new ContextCompactedInfo
            {
                Summary = summary,
                CompactionId = payload["compactionId"].AsString(null),
                Timestamp = payload["timestamp"].AsLong(0L),
                TokensBefore = payload["tokensBefore"].AsInt(0),
                EstimatedTokensAfter = payload["estimatedTokensAfter"].AsInt(0),
                Reason = payload["reason"].AsString(null)
            };
        }
    }
}
