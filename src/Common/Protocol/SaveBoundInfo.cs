/*
 * Reads a T_SAVE_BOUND payload: save key and name, whether the save existed, a message count and
 * the history. Parse walks the history array and builds a HistoryMessageInfo for each usable
 * entry. It attaches cards through BlueprintCardInfo.Parse and steps through
 * HistoryStepInfo.Parse. MessageCount is copied from the payload rather than derived from History,
 * so the two can differ once entries are filtered out.
 */
using System.Collections.Generic;
using DallaTor.Common.Json;

namespace DallaTor.Common.Protocol {
    public sealed class SaveBoundInfo {
        public string SaveKey { get; private set; }
        public string SaveName { get; private set; }
        public bool Existed { get; private set; }
        public int MessageCount { get; private set; }

        /// <summary>本次绑定携带的历史消息列表（T_SAVE_BOUND.history）。</summary>
        public List<HistoryMessageInfo> History { get; private set; }

        public SaveBoundInfo() {
            History = new List<HistoryMessageInfo>();
        }

        public static SaveBoundInfo Parse(JsonValue payload) {
            SaveBoundInfo info = new SaveBoundInfo();
            if (payload == null || payload.IsNull) {
                // A null or JSON-null payload returns an instance with an empty History list and
                // default fields.
                return info;
            }
            info.SaveKey = payload["saveKey"].AsString();
            info.SaveName = payload["saveName"].AsString();
            info.Existed = payload["existed"].AsBool();
            info.MessageCount = payload["messageCount"].AsInt();

            JsonValue history = payload["history"];
            // The array is walked by Count and index, and a history with a count of zero adds
            // nothing.
            if (history != null && history.Count > 0) {
                for (int i = 0; i < history.Count; i++) {
                    JsonValue item = history[i];
                    string role = item["role"].AsString();
                    // Only user and assistant roles are kept. The next check also skips entries
                    // with empty text, even when they carry cards or steps.
                    if (role != "user" && role != "assistant") {
                        continue;
                    }
                    string text = item["text"].AsString();
                    if (string.IsNullOrEmpty(text)) {
                        continue;
                    }
                    // The Cards and Steps lists on the new message start empty from its
                    // constructor, so the loops below only append to them.
                    HistoryMessageInfo msg = new HistoryMessageInfo { Role = role, Text = text, Timestamp = item["timestamp"].AsLong(), GameTime = item["gameTime"].AsString() };
                    JsonValue cards = item["cards"];
                    if (cards != null && cards.Count > 0) {
                        for (int j = 0; j < cards.Count; j++) {
                            BlueprintCardInfo card = BlueprintCardInfo.Parse(cards[j]);
                            // BlueprintCardInfo.Parse never returns null, so this test is what
                            // filters out empty cards: a card is kept only when it has a file name
                            // or a path.
                            if (card != null && (!string.IsNullOrEmpty(card.FileName) || !string.IsNullOrEmpty(card.Path))) {
                                msg.Cards.Add(card);
                            }
                        }
                    }
                    JsonValue steps = item["steps"];
                    if (steps != null && steps.Count > 0) {
                        for (int j = 0; j < steps.Count; j++) {
                            // Steps that HistoryStepInfo.Parse rejects come back as null and are
                            // dropped.
                            HistoryStepInfo step = HistoryStepInfo.Parse(steps[j]);
                            if (step != null) {
                                msg.Steps.Add(step);
                            }
                        }
                    }
                    info.History.Add(msg);
                }
            }
            return info;
        }

        public override string ToString() {
            // The label falls back from the save name to the save key, and then to a fixed
            // placeholder.
            return string.Format("{0} existed={1} messages={2} history={3}",
                SaveName ?? SaveKey ?? "(无存档)",
                Existed,
                MessageCount,
                History.Count);
        }
    }
}
