/*
 * Turns the conversations.indexed and conversations.exported payloads into objects for the
 * settings page. ConversationsIndexedInfo.Parse walks each save in the saves array and builds a
 * ConversationIndexSaveInfo from its fields. It hands each item of that save's conversations array
 * to ConversationIndexEntryInfo.Parse and keeps only the non-null results. The two Parse methods
 * that promise it hand back fresh objects rather than null, so callers can iterate Saves and each
 * Conversations list directly.
 */
using System.Collections.Generic;
using DallaTor.Common.Json;

namespace DallaTor.Common.Protocol {
    /// <summary>conversations.indexed：所有存档的会话索引，设置页「会话」按存档分组显示。</summary>
    public sealed class ConversationsIndexedInfo {
        public List<ConversationIndexSaveInfo> Saves { get; private set; } = new List<ConversationIndexSaveInfo>();

        /// <summary>Never returns null. Saves without a saveKey are dropped.</summary>
        public static ConversationsIndexedInfo Parse(JsonValue payload) {
            var info = new ConversationsIndexedInfo();
            if (payload == null || payload.IsNull) {
                return info;
            }
            foreach (JsonValue save in payload["saves"].Items) {
                // With a null default, a saveKey that yields no string reads as null and is
                // skipped by the next check, so every save in the result has a non-empty key.
                string key = save["saveKey"].AsString(null);
                if (string.IsNullOrEmpty(key)) {
                    continue;
                }
                var entry = new ConversationIndexSaveInfo {
                    SaveKey = key,
                    SaveName = save["saveName"].AsString(null),
                    LastSeen = save["lastSeen"].AsLong(0),
                    Current = save["current"].AsBool(false)
                };
                foreach (JsonValue c in save["conversations"].Items) {
                    // Parse returns null for a conversation without an id and those are left out,
                    // so a kept save may end up with an empty Conversations list.
                    var conversation = ConversationIndexEntryInfo.Parse(c);
                    if (conversation != null) {
                        entry.Conversations.Add(conversation);
                    }
                }
                info.Saves.Add(entry);
            }
            return info;
        }
    }

    /// <summary>索引里的一个存档：存档键、名字、最后出现时间（Unix 毫秒）与它的会话。</summary>
    public sealed class ConversationIndexSaveInfo {
        public string SaveKey { get; internal set; }
        public string SaveName { get; internal set; }
        public long LastSeen { get; internal set; }
        public bool Current { get; internal set; }
        public List<ConversationIndexEntryInfo> Conversations { get; private set; } = new List<ConversationIndexEntryInfo>();
    }

    /// <summary>索引里的一个会话。</summary>
    public sealed class ConversationIndexEntryInfo {
        public string Id { get; private set; }
        public string Title { get; private set; }
        public bool IsActive { get; private set; }
        public int MessageCount { get; private set; }
        public long UpdatedAt { get; private set; }

        /// <summary>Returns null without an id.</summary>
        public static ConversationIndexEntryInfo Parse(JsonValue value) {
            // A null value short-circuits before any indexing, so a null element and a missing id
            // both lead to the null return.
            string id = value == null ? null : value["id"].AsString(null);
            if (string.IsNullOrEmpty(id)) {
                return null;
            }
            return new ConversationIndexEntryInfo {
                Id = id,
                Title = value["title"].AsString(string.Empty),
                IsActive = value["isActive"].AsBool(false),
                MessageCount = value["messageCount"].AsInt(0),
                UpdatedAt = value["updatedAt"].AsLong(0)
            };
        }
    }

    /// <summary>conversations.exported：导出结果，成功时带文件路径，失败时带错误码。</summary>
    public sealed class ConversationsExportedInfo {
        public bool Ok { get; private set; }
        public string Path { get; private set; }
        public string Error { get; private set; }

        /// <summary>Never returns null. Ok reads as false when absent.</summary>
        public static ConversationsExportedInfo Parse(JsonValue payload) {
            var info = new ConversationsExportedInfo();
            if (payload == null || payload.IsNull) {
                return info;
            }
            // Each field is read on its own: Path and Error stay null when absent, so a payload
            // with ok true and no path still parses.
            info.Ok = payload["ok"].AsBool(false);
            info.Path = payload["path"].AsString(null);
            info.Error = payload["error"].AsString(null);
            return info;
        }
    }
}
