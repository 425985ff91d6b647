/*
 * Reads a notice that conversation context was compacted into a summary, with token counts before
 * and estimated after. Parse returns null for a null payload or a missing or empty "summary", so
 * every returned object carries summary text. Other fields default to null or 0, and Timestamp is
 * read as a 64-bit value unlike the int token counts.
 */
using DallaTor.Common.Json;

namespace DallaTor.Common.Protocol {
    public sealed class ContextCompactedInfo {
        public string Summary { get; private set; }
        public string CompactionId { get; private set; }
        public string ConversationId { get; private set; }
        public long Timestamp { get; private set; }
        public int TokensBefore { get; private set; }
        public int EstimatedTokensAfter { get; private set; }
        public string Reason { get; private set; }

        public static ContextCompactedInfo Parse(JsonValue payload) {
            if (payload == null || payload.IsNull) {
                return null;
            }
            string summary = payload["summary"].AsString(null);
            if (string.IsNullOrEmpty(summary)) {
                return null;
            }
            return new ContextCompactedInfo {
                Summary = summary,
                CompactionId = payload["compactionId"].AsString(null),
                ConversationId = payload["conversationId"].AsString(null),
                Timestamp = payload["timestamp"].AsLong(0),
                TokensBefore = payload["tokensBefore"].AsInt(0),
                EstimatedTokensAfter = payload["estimatedTokensAfter"].AsInt(0),
                Reason = payload["reason"].AsString(null)
            };
        }
    }
}
