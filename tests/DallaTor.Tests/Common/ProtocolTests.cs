/*
 * Pins down the message protocol. It covers the envelope and which empty fields the payload
 * builders drop or keep. It also covers parsing of tool calls, config state and save-bound
 * history. Finally, it checks the rules for which tools write, which writes are auto-approved and
 * which hosts count as loopback.
 */
using DallaTor.Common.Json;
using DallaTor.Common.Protocol;
using Xunit;

namespace DallaTor.Tests.Common
{
    public class ProtocolTests
    {
        [Fact]
        public void EnvelopeCarriesVersionIdTypeAndOptionalReplyTo()
        {
            JsonValue plain = Protocol.Envelope("prompt", Protocol.BuildPrompt("hi", "c1", "game_get_power", Protocol.PromptModeSteer), "m-3");
            // The envelope writes version 1, then id, type and payload. No replyTo key appears
            // because none was passed.
            Assert.Equal("{\"v\":1,\"id\":\"m-3\",\"type\":\"prompt\",\"payload\":{\"text\":\"hi\",\"conversationId\":\"c1\",\"requiredTool\":\"game_get_power\",\"mode\":\"steer\"}}", plain.ToJson());
            JsonValue reply = Protocol.Envelope("tool_result", null, "m-4", "call-9");
            Assert.Equal("call-9", reply["replyTo"].AsString());
            // A null payload is sent as an empty object.
            Assert.True(reply["payload"].IsObject);
            // An empty replyTo is left out, just like a missing one.
            Assert.False(Protocol.Envelope("ping", Protocol.BuildPing(5), "m-5", "")["replyTo"].IsString);
        }

        [Fact]
        public void BuildersOmitEmptyFieldsButKeepRequiredOnes()
        {
            // A null prompt text is still sent as an empty string, while the null optional fields
            // are dropped.
            Assert.Equal("{\"text\":\"\"}", Protocol.BuildPrompt(null, null).ToJson());
            Assert.Equal("{}", Protocol.BuildAbort().ToJson());
            JsonValue bind = Protocol.BuildSaveBind(null, null);
            Assert.True(bind.Has("saveKey"));
            // saveKey is kept as an explicit JSON null, unlike the optional prompt fields that are
            // dropped.
            Assert.True(bind["saveKey"].IsNull);
            JsonValue result = Protocol.BuildToolResult("c1", false, null, "", "boom", JsonValue.NewObject());
            // For this failed call, the result carries error code tool_unavailable and a null data
            // field.
            Assert.Equal("tool_unavailable", result["error"]["code"].AsString());
            Assert.True(result["data"].IsNull);
        }

        [Fact]
        public void ToolCallParseClampsTimeoutAndFallsBackToReplyTo()
        {
            // The payload has no call id, so the replyTo r-1 is used. The 60000 ms timeout is
            // clamped to 30000, and the args array, not being an object, is replaced by an object.
            ToolCallInfo call = ToolCallInfo.Parse(JsonValue.Parse("{\"name\":\"game_get_power\",\"args\":[1],\"timeoutMs\":60000,\"risk\":2,\"conversationId\":\"c7\"}"), "r-1");
            Assert.Equal("r-1", call.CallId);
            Assert.Equal(30000, call.TimeoutMs);
            Assert.True(call.Args.IsObject);
            Assert.Equal(2, call.Risk);
            Assert.Equal("c7", call.ConversationId);
            // With no call id in the payload and no replyTo, parsing gives null.
            Assert.Null(ToolCallInfo.Parse(JsonValue.Parse("{\"name\":\"x\"}"), null));
        }

        [Fact]
        public void WriteGateAndLoopbackRules()
        {
            Assert.True(Protocol.IsWriteTool("game_set_recipe"));
            Assert.False(Protocol.IsWriteTool("game_get_power"));
            // limited approves a risk-1 write but not risk 2, readonly refuses even risk 1, and
            // takeover approves risk 2.
            Assert.True(Protocol.AutoApprovesWrite("limited", 1));
            Assert.False(Protocol.AutoApprovesWrite("limited", 2));
            Assert.False(Protocol.AutoApprovesWrite("readonly", 1));
            Assert.True(Protocol.AutoApprovesWrite("takeover", 2));
            Assert.True(Protocol.IsLoopbackHost("127.0.0.5"));
            Assert.True(Protocol.IsLoopbackHost("::1"));
            Assert.False(Protocol.IsLoopbackHost("example.org"));
        }

        [Fact]
        public void ConfigStateParsesProvidersAndBuildsShim()
        {
            // The empty entry in disabledTools is dropped. Providers keep their order, and hasKey
            // and baseUrl are read per provider.
            ConfigState full = ConfigState.Parse(JsonValue.Parse(
                "{\"state\":\"ready\",\"active\":{\"provider\":\"deepseek\",\"model\":\"deepseek-v4-flash\"},\"thinkingLevel\":\"low\",\"permissionLevel\":\"takeover\",\"disabledTools\":[\"kb_search\",\"\"],"
                + "\"providers\":[{\"id\":\"deepseek\",\"hasKey\":true,\"isActive\":true,\"models\":[{\"id\":\"deepseek-v4-flash\"}]},{\"id\":\"groq\",\"baseUrl\":\"http://127.0.0.1:9/v1\"}]}"));
            Assert.True(full.IsReady);
            Assert.Equal("deepseek", full.Provider);
            Assert.Equal("deepseek-v4-flash", full.Model);
            Assert.Equal(new[] { "kb_search" }, full.DisabledTools);
            Assert.Equal(2, full.Providers.Count);
            Assert.True(full.Providers[0].HasKey);
            Assert.Equal("http://127.0.0.1:9/v1", full.Providers[1].BaseUrl);

            // A flat object with only provider and model, and no state, builds a one-provider shim
            // that needs a key and lists the given model first.
            ConfigState shim = ConfigState.Parse(JsonValue.Parse("{\"provider\":\"xai\",\"model\":\"m\"}"));
            Assert.True(shim.NeedsKey);
            Assert.Single(shim.Providers);
            Assert.False(shim.Providers[0].HasKey);
            Assert.Equal("m", shim.Providers[0].Models[0].Id);
        }

        [Fact]
        public void SaveBoundHistoryKeepsValidMessagesStepsAndCards()
        {
            SaveBoundInfo info = SaveBoundInfo.Parse(JsonValue.Parse(
                "{\"saveKey\":\"k1\",\"saveName\":\"S\",\"existed\":true,\"activeConversationId\":\"c2\","
                + "\"conversations\":[{\"id\":\"c1\",\"title\":\"A\"},{\"title\":\"no id\"},{\"id\":\"c2\",\"pinned\":true}],"
                + "\"history\":[{\"role\":\"user\",\"text\":\"q\",\"timestamp\":12},{\"role\":\"system\",\"text\":\"x\"},{\"role\":\"assistant\",\"text\":\"\"},"
                + "{\"role\":\"assistant\",\"text\":\"a\",\"steps\":[{\"kind\":\"thinking\",\"text\":\"t\"},{\"kind\":\"tool\",\"name\":\"game_get_power\",\"ok\":null},{\"kind\":\"tool\"}],"
                + "\"linkCards\":[{\"kind\":\"building\",\"planetId\":103,\"buildingId\":0,\"name\":\"bad\"},{\"kind\":\"planet\",\"planetId\":103,\"name\":\"P\"}]}]}"));
            Assert.Equal("k1", info.SaveKey);
            // The conversation without an id is dropped.
            Assert.Equal(new[] { "c1", "c2" }, info.Conversations.ConvertAll(c => c.Id));
            // History drops the system message and the assistant message with empty text, leaving
            // two messages.
            Assert.Equal(2, info.History.Count);
            Assert.Equal(12, info.History[0].Timestamp);
            HistoryMessageInfo reply = info.History[1];
            // The tool step without a name is dropped, and ok:null stays null rather than false.
            // The building card with buildingId 0 is dropped, while the planet card is kept.
            Assert.Equal(2, reply.Steps.Count);
            Assert.Null(reply.Steps[1].Ok);
            Assert.Single(reply.LinkCards);
            Assert.Equal("planet", reply.LinkCards[0].Kind);
        }
    }
}
