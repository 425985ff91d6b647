/*
 * Parses chat history and conversation payloads into typed objects and keeps a small mutable model
 * of conversations and their records. HistoryMessageInfo.ParseList walks a history array, keeping
 * only user and assistant entries that have text. It attaches blueprint cards, link cards and
 * steps parsed by BlueprintCardInfo, LinkCardInfo and HistoryStepInfo, dropping invalid entries.
 * ConversationEventInfo and SaveBoundInfo parse larger payloads that embed ConversationInfo lists
 * and a history array through the same routines. Item parsers return null on invalid input, while
 * the event and save parsers always return an object.
 */
using System.Collections.Generic;
using DallaTor.Common.Json;

namespace DallaTor.Common.Protocol {
    /// <summary>
    /// One step inside a message: either thinking or text content, or a tool call with its
    /// arguments and outcome. Its properties are publicly settable, unlike most protocol types
    /// here.
    /// </summary>
    public sealed class HistoryStepInfo {
        public string Kind { get; set; }
        public string Text { get; set; }
        public string Name { get; set; }
        public string Args { get; set; }
        public bool? Ok { get; set; }
        public string Summary { get; set; }
        public string Detail { get; set; }

        /// <summary>
        /// Accepts only the kinds "thinking", "text" and "tool". A non-object value, any other
        /// kind, empty text for the two text kinds, or an empty tool name yields null.
        /// </summary>
        public static HistoryStepInfo Parse(JsonValue value) {
            if (value == null || !value.IsObject) {
                return null;
            }
            string kind = value["kind"].AsString(null);
            if (kind == "thinking" || kind == "text") {
                string text = value["text"].AsString(null);
                if (string.IsNullOrEmpty(text)) {
                    return null;
                }
                return new HistoryStepInfo { Kind = kind, Text = text };
            }
            if (kind == "tool") {
                string name = value["name"].AsString(null);
                if (string.IsNullOrEmpty(name)) {
                    return null;
                }
                // Ok is tri-state: a missing or JSON-null "ok" gives null, so a tool step without
                // an outcome stays distinct from a failed one. Any other value goes through AsBool
                // with false as the fallback.
                var okValue = value["ok"];
                bool? ok = okValue == null || okValue.IsNull ? (bool?)null : okValue.AsBool(false);
                return new HistoryStepInfo {
                    Kind = kind,
                    Name = name,
                    Args = value["args"].AsString(null),
                    Ok = ok,
                    Summary = value["summary"].AsString(null),
                    Detail = value["detail"].AsString(null)
                };
            }
            return null;
        }
    }

    /// <summary>
    /// A reference card pointing at a planet, building or vein, identified by numeric ids and shown
    /// with a name, subtitle, description and icon label.
    /// </summary>
    public sealed class LinkCardInfo {
        public string Kind { get; private set; }
        public string ConversationId { get; private set; }
        public int PlanetId { get; private set; }
        public int BuildingId { get; private set; }
        public int VeinId { get; private set; }
        public string Name { get; private set; }
        public string Subtitle { get; private set; }
        public string Description { get; private set; }
        public string IconLabel { get; private set; }

        public static LinkCardInfo Parse(JsonValue payload) {
            if (payload == null || payload.IsNull) {
                return null;
            }
            var card = new LinkCardInfo {
                Kind = payload["kind"].AsString(null),
                ConversationId = payload["conversationId"].AsString(null),
                PlanetId = payload["planetId"].AsInt(0),
                BuildingId = payload["buildingId"].AsInt(0),
                VeinId = payload["veinId"].AsInt(0),
                Name = payload["name"].AsString(null),
                Subtitle = payload["subtitle"].AsString(null),
                Description = payload["description"].AsString(null),
                IconLabel = payload["iconLabel"].AsString(null)
            };
            // Validation runs after every field is read, so it checks parsed defaults: a missing
            // "planetId" reads as 0 and fails the positive test. Building cards also need a
            // positive BuildingId and vein cards a positive VeinId. Example: kind "vein", planetId
            // 3, veinId 0 is rejected.
            if (card.Kind != "planet" && card.Kind != "building" && card.Kind != "vein") {
                return null;
            }
            if (card.PlanetId <= 0) {
                return null;
            }
            if (string.IsNullOrWhiteSpace(card.Name)) {
                return null;
            }
            if (card.Kind == "building" && card.BuildingId <= 0) {
                return null;
            }
            if (card.Kind == "vein" && card.VeinId <= 0) {
                return null;
            }
            return card;
        }
    }

    /// <summary>
    /// One history message with role, text, time values, optional compaction details, and attached
    /// cards and steps. The three lists start empty, so parsed messages never expose null lists.
    /// </summary>
    public sealed class HistoryMessageInfo {
        public string Role { get; set; }
        public string Text { get; set; }
        public long Timestamp { get; set; }
        public string GameTime { get; set; }
        public List<BlueprintCardInfo> Cards { get; set; } = new List<BlueprintCardInfo>();
        public List<LinkCardInfo> LinkCards { get; set; } = new List<LinkCardInfo>();
        public List<HistoryStepInfo> Steps { get; set; } = new List<HistoryStepInfo>();
        public string Kind { get; set; }
        public string CompactionId { get; set; }
        public int TokensBefore { get; set; }
        public int EstimatedTokensAfter { get; set; }

        /// <summary>
        /// Appends to target rather than replacing its contents. Nothing is added when history or
        /// target is null or history has no items.
        /// </summary>
        public static void ParseList(JsonValue history, List<HistoryMessageInfo> target) {
            if (history == null || target == null || history.Count <= 0) {
                return;
            }
            for (int i = 0; i < history.Count; i++) {
                var item = history[i];
                string role = item["role"].AsString(null);
                // Entries with any other role, including a missing one, are skipped. So are
                // entries with empty text, even if they carry cards or steps.
                if (role != "user" && role != "assistant") {
                    continue;
                }
                string text = item["text"].AsString(null);
                if (string.IsNullOrEmpty(text)) {
                    continue;
                }
                var info = new HistoryMessageInfo {
                    Role = role,
                    Text = text,
                    Timestamp = item["timestamp"].AsLong(0),
                    GameTime = item["gameTime"].AsString(null),
                    Kind = item["kind"].AsString(null),
                    CompactionId = item["compactionId"].AsString(null),
                    TokensBefore = item["tokensBefore"].AsInt(0),
                    EstimatedTokensAfter = item["estimatedTokensAfter"].AsInt(0)
                };
                var cardsJson = item["cards"];
                if (cardsJson != null && cardsJson.Count > 0) {
                    for (int c = 0; c < cardsJson.Count; c++) {
                        var card = BlueprintCardInfo.Parse(cardsJson[c]);
                        // BlueprintCardInfo.Parse never returns null, so the real filter is that a
                        // card keeps at least one of FileName or Path. A card with only a name is
                        // dropped.
                        if (card != null && (!string.IsNullOrEmpty(card.FileName) || !string.IsNullOrEmpty(card.Path))) {
                            info.Cards.Add(card);
                        }
                    }
                }
                var linkJson = item["linkCards"];
                if (linkJson != null && linkJson.Count > 0) {
                    for (int l = 0; l < linkJson.Count; l++) {
                        var link = LinkCardInfo.Parse(linkJson[l]);
                        if (link != null) {
                            info.LinkCards.Add(link);
                        }
                    }
                }
                var stepsJson = item["steps"];
                if (stepsJson != null && stepsJson.Count > 0) {
                    for (int s = 0; s < stepsJson.Count; s++) {
                        var step = HistoryStepInfo.Parse(stepsJson[s]);
                        if (step != null) {
                            info.Steps.Add(step);
                        }
                    }
                }
                target.Add(info);
            }
        }
    }

    /// <summary>
    /// A single stored record in a conversation, matched by its text and an optional timestamp.
    /// Both Parse and Create return null for empty text, so every instance has text.
    /// </summary>
    public sealed class ConversationRecordInfo {
        public string Text { get; private set; }
        public long Timestamp { get; private set; }
        public string GameTime { get; private set; }

        public static ConversationRecordInfo Parse(JsonValue value) {
            if (value == null || value.IsNull) {
                return null;
            }
            string text = value["text"].AsString(null);
            if (string.IsNullOrEmpty(text)) {
                return null;
            }
            return new ConversationRecordInfo {
                Text = text,
                Timestamp = value["timestamp"].AsLong(0),
                GameTime = value["gameTime"].AsString(null)
            };
        }

        public static ConversationRecordInfo Create(string text, long timestamp, string gameTime = null) {
            if (string.IsNullOrEmpty(text)) {
                return null;
            }
            return new ConversationRecordInfo {
                Text = text,
                Timestamp = timestamp,
                GameTime = gameTime
            };
        }
    }

    /// <summary>
    /// A conversation summary with its records, pin state and last reply tick. Setters are private,
    /// so after Parse or Create, changes go through the mutator methods below.
    /// </summary>
    public sealed class ConversationInfo {
        public string Id { get; private set; }
        public string Title { get; private set; }
        public long CreatedAt { get; private set; }
        public long UpdatedAt { get; private set; }
        public int RecordCount { get; private set; }
        public List<ConversationRecordInfo> Records { get; private set; } = new List<ConversationRecordInfo>();
        public bool Pinned { get; private set; }
        public long LastReplyTick { get; private set; }

        /// <summary>
        /// Sets both CreatedAt and UpdatedAt to the current UTC time in Unix milliseconds; a null
        /// title becomes empty.
        /// </summary>
        public static ConversationInfo Create(string id, string title) {
            return new ConversationInfo {
                Id = id,
                Title = title ?? string.Empty,
                CreatedAt = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                UpdatedAt = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                RecordCount = 0
            };
        }

        /// <summary>
        /// Keeps RecordCount equal to the list size after each add; records without text are
        /// ignored.
        /// </summary>
        public void AddRecord(ConversationRecordInfo record) {
            if (record == null || string.IsNullOrEmpty(record.Text)) {
                return;
            }
            Records.Add(record);
            RecordCount = Records.Count;
        }

        /// <summary>
        /// Searches from the end of the list and removes only the last record whose text matches.
        /// The timestamp narrows the match only when both it and the record's timestamp are
        /// positive, so passing 0 matches by text alone. Example: with records ("hi",100) and
        /// ("hi",200), RemoveRecord("hi",100) skips the 200 entry and removes the first, while
        /// RemoveRecord("hi",0) removes the 200 entry.
        /// </summary>
        public bool RemoveRecord(string text, long timestamp) {
            if (string.IsNullOrEmpty(text)) {
                return false;
            }
            for (int i = Records.Count - 1; i >= 0; i--) {
                var record = Records[i];
                if (record == null || record.Text != text) {
                    continue;
                }
                if (timestamp > 0 && record.Timestamp > 0 && record.Timestamp != timestamp) {
                    continue;
                }
                Records.RemoveAt(i);
                RecordCount = Records.Count;
                return true;
            }
            return false;
        }

        public void SetTitle(string title) {
            Title = title ?? string.Empty;
        }

        /// <summary>
        /// Non-positive timestamps are ignored, so UpdatedAt keeps its previous value.
        /// </summary>
        public void MarkUpdated(long timestamp) {
            if (timestamp > 0) {
                UpdatedAt = timestamp;
            }
        }

        public void SetPinned(bool pinned) {
            Pinned = pinned;
        }

        /// <summary>
        /// Only moves LastReplyTick forward; an older or equal tick leaves it unchanged.
        /// </summary>
        public void MarkReplied(long gameTick) {
            if (gameTick > LastReplyTick) {
                LastReplyTick = gameTick;
            }
        }

        /// <summary>
        /// Returns null when the id is missing or empty. Records that ConversationRecordInfo.Parse
        /// rejects are skipped.
        /// </summary>
        public static ConversationInfo Parse(JsonValue value) {
            if (value == null || value.IsNull) {
                return null;
            }
            string id = value["id"].AsString(null);
            if (string.IsNullOrEmpty(id)) {
                return null;
            }
            var info = new ConversationInfo {
                Id = id,
                Title = value["title"].AsString(string.Empty),
                CreatedAt = value["createdAt"].AsLong(0),
                UpdatedAt = value["updatedAt"].AsLong(0),
                RecordCount = value["recordCount"].AsInt(0),
                Pinned = value["pinned"].AsBool(false),
                LastReplyTick = value["lastReplyTick"].AsLong(0)
            };
            var recordsJson = value["records"];
            if (recordsJson != null && recordsJson.Count > 0) {
                for (int i = 0; i < recordsJson.Count; i++) {
                    var rec = ConversationRecordInfo.Parse(recordsJson[i]);
                    if (rec != null) {
                        info.Records.Add(rec);
                    }
                }
            }
            // A positive "recordCount" from the payload is kept even when it differs from the
            // parsed records, so RecordCount can exceed Records.Count. Only a missing or
            // non-positive count falls back to the list size.
            if (info.RecordCount <= 0) {
                info.RecordCount = info.Records.Count;
            }
            return info;
        }
    }

    /// <summary>
    /// Reports an activity state for one conversation. Parse needs an object with a non-empty
    /// conversationId and state, otherwise it returns null.
    /// </summary>
    public sealed class ConversationActivityInfo {
        public string ConversationId { get; private set; }
        public string State { get; private set; }
        public string Reason { get; private set; }

        public static ConversationActivityInfo Parse(JsonValue payload) {
            if (payload == null || payload.IsNull || !payload.IsObject) {
                return null;
            }
            string conversationId = payload["conversationId"].AsString(null);
            string state = payload["state"].AsString(null);
            if (string.IsNullOrEmpty(conversationId) || string.IsNullOrEmpty(state)) {
                return null;
            }
            return new ConversationActivityInfo {
                ConversationId = conversationId,
                State = state,
                Reason = payload["reason"].AsString(null)
            };
        }
    }

    /// <summary>
    /// A general conversation event carrying ids, status flags, an optional single conversation, a
    /// conversation list and history. Parse always returns an object.
    /// </summary>
    public sealed class ConversationEventInfo {
        public string SaveKey { get; private set; }
        public string ConversationId { get; private set; }
        public string ActiveConversationId { get; private set; }
        public string Title { get; private set; }
        public string Error { get; private set; }
        public bool Ok { get; private set; }
        public bool Existed { get; private set; }
        public int MessageCount { get; private set; }
        public List<ConversationInfo> Conversations { get; private set; } = new List<ConversationInfo>();
        public List<HistoryMessageInfo> History { get; private set; } = new List<HistoryMessageInfo>();
        public bool Running { get; private set; }
        public string State { get; private set; }
        public ConversationInfo Conversation { get; private set; }
        public bool Pinned { get; private set; }
        public string DiscardedConversationId { get; private set; }

        public static ConversationEventInfo Parse(JsonValue payload) {
            var info = new ConversationEventInfo();
            if (payload == null || payload.IsNull) {
                return info;
            }
            info.SaveKey = payload["saveKey"].AsString(null);
            info.ConversationId = payload["conversationId"].AsString(null);
            info.ActiveConversationId = payload["activeConversationId"].AsString(null);
            info.Title = payload["title"].AsString(null);
            info.Error = payload["error"].AsString(null);
            // Unlike the other flags, Ok defaults to true, so a payload without "ok" reads as
            // success. State defaults to "idle".
            info.Ok = payload["ok"].AsBool(true);
            info.Existed = payload["existed"].AsBool(false);
            info.MessageCount = payload["messageCount"].AsInt(0);
            info.Running = payload["running"].AsBool(false);
            info.State = payload["state"].AsString("idle");
            info.Pinned = payload["pinned"].AsBool(false);
            info.DiscardedConversationId = payload["discardedConversationId"].AsString(null);
            info.Conversation = ConversationInfo.Parse(payload["conversation"]);
            // When the top-level id is absent, the id of the embedded conversation object is used
            // instead.
            if (string.IsNullOrEmpty(info.ConversationId) && info.Conversation != null) {
                info.ConversationId = info.Conversation.Id;
            }
            var convs = payload["conversations"];
            if (convs != null && convs.Count > 0) {
                for (int i = 0; i < convs.Count; i++) {
                    var c = ConversationInfo.Parse(convs[i]);
                    if (c != null) {
                        info.Conversations.Add(c);
                    }
                }
            }
            // ParseList appends to the History list created by the initializer, which is still
            // empty for this new object.
            HistoryMessageInfo.ParseList(payload["history"], info.History);
            return info;
        }
    }

    /// <summary>
    /// The data bound to a save: its key and name, whether it existed, the message count, the
    /// active conversation, the conversation list and history. The lists are parsed the same way as
    /// in ConversationEventInfo, and Parse always returns an object.
    /// </summary>
    public sealed class SaveBoundInfo {
        public string SaveKey { get; private set; }
        public string SaveName { get; private set; }
        public bool Existed { get; private set; }
        public int MessageCount { get; private set; }
        public string ActiveConversationId { get; private set; }
        public List<ConversationInfo> Conversations { get; private set; } = new List<ConversationInfo>();
        public List<HistoryMessageInfo> History { get; private set; } = new List<HistoryMessageInfo>();

        public static SaveBoundInfo Parse(JsonValue payload) {
            var info = new SaveBoundInfo();
            if (payload == null || payload.IsNull) {
                return info;
            }
            info.SaveKey = payload["saveKey"].AsString(null);
            info.SaveName = payload["saveName"].AsString(null);
            info.Existed = payload["existed"].AsBool(false);
            info.MessageCount = payload["messageCount"].AsInt(0);
            info.ActiveConversationId = payload["activeConversationId"].AsString(null);

            var convs = payload["conversations"];
            if (convs != null && convs.Count > 0) {
                for (int i = 0; i < convs.Count; i++) {
                    var c = ConversationInfo.Parse(convs[i]);
                    if (c != null) {
                        info.Conversations.Add(c);
                    }
                }
            }

            HistoryMessageInfo.ParseList(payload["history"], info.History);

            return info;
        }

        /// <summary>
        /// Uses SaveName, then SaveKey, then a fixed placeholder. Empty strings are not skipped,
        /// since ?? only tests for null.
        /// </summary>
        public override string ToString() {
            return string.Format("{0} existed={1} messages={2} ",
                SaveName ?? SaveKey ?? "(无存档)",
                Existed,
                MessageCount)
                + string.Format("conversations={0} history={1}",
                    Conversations.Count,
                    History.Count);
        }
    }
}
