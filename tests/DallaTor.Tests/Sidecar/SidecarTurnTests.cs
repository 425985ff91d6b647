/*
 * Runs full turns against a ready sidecar in three cases. A plain prompt comes back in a final
 * message. A "/tool {json}" prompt triggers a tool_call and a reply built from the tool result. A
 * model catalog request is answered by a local HttpListener.
 */
using System.Net;
using System.Threading.Tasks;
using DallaTor.Common.Json;
using DallaTor.Common.Protocol;
using Xunit;

namespace DallaTor.Tests.Sidecar
{
    public class SidecarTurnTests
    {
        private static string FinalText(JsonValue message) => message["content"][0]["text"].AsString();

        [Fact]
        public void APromptGetsItsFinalMessage()
        {
            using var h = new SidecarHarness();
            string id = h.ConnectReady().SendPrompt("你好，stand-in");
            // The prompt id returned by SendPrompt is the replyTo that picks this turn's message
            // out of the inbox.
            var message = h.WaitFor("message", id).Payload;
            Assert.True(message["final"].AsBool(false));
            Assert.Contains("你好，stand-in", FinalText(message));
            h.WaitFor("status");
        }

        [Fact]
        public void APromptNamingAToolCallsItWithTheJsonArgsAndRepliesFromTheResult()
        {
            using var h = new SidecarHarness();
            string id = h.ConnectReady().SendPrompt("/game_get_power {\"planetId\":103}");
            var call = ToolCallInfo.Parse(h.WaitFor("tool_call").Payload, null);
            Assert.Equal("game_get_power", call.Name);
            Assert.Equal(103, call.Args["planetId"].AsInt(0));
            // The display field of the result is what the final reply must quote.
            h.Client.SendToolResult(call.CallId, true, JsonValue.Parse("{\"display\":\"发电 12 MW\"}"), null, null, null);
            Assert.Contains("发电 12 MW", FinalText(h.WaitFor("message", id).Payload));
        }

        [Fact]
        public void ModelCatalogAsksOnlyTheConfiguredBaseUrlWithTheKey()
        {
            int port = SidecarHarness.FreePort();
            using var http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:" + port + "/v1/");
            http.Start();
            // GetContext blocks for a single request. The task returns the path and Authorization
            // header it saw, and served.Result waits for it.
            var served = Task.Run(() =>
            {
                var ctx = http.GetContext();
                string seen = ctx.Request.Url.AbsolutePath + " " + ctx.Request.Headers["Authorization"];
                byte[] body = System.Text.Encoding.UTF8.GetBytes("{\"data\":[{\"id\":\"m-local\"}]}");
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
                return seen;
            });
            using var h = new SidecarHarness();
            string id = h.ConnectReady().SendModelCatalog("openai", "http://127.0.0.1:" + port + "/v1", "sk-test");
            var result = ModelCatalogResult.Parse(h.WaitFor("model.catalog", id).Payload);
            // The base URL ends in /v1 and the request path is /v1/models, so "/models" is
            // appended to it and the key goes out as a Bearer token.
            Assert.Equal("/v1/models Bearer sk-test", served.Result);
            Assert.Equal("remote", result.Source);
            Assert.Equal("m-local", Assert.Single(result.Models).Id);
        }
    }
}
