/*
 * Walks the confirmation gate for write tools on a clock the test controls. Only one request is
 * pending at a time, and it is resolved by request id. Each later tool call either consumes the
 * grant or is refused with a Protocol code for denial, mismatch, staleness or a missing grant. A
 * run-script approval becomes a lease that covers other write calls until it is released by token
 * or ages out.
 */
using DallaTor.Common.Json;
using DallaTor.Common.Protocol;
using DallaTor.Core;
using Xunit;

namespace DallaTor.Tests.Core
{
    public class ConfirmationServiceTests
    {
        /// <summary>
        /// The time read through Clock; tests advance it by adding to this field.
        /// </summary>
        private long _now = 1000;

        private ConfirmationService NewService() { return new ConfirmationService { Clock = () => _now }; }

        private static ConfirmRequestInfo Request(string id, string callId, string tool)
        {
            // Every request has risk 2 and a token of "t-" plus its id, which the tests use to
            // check and release grants.
            return ConfirmRequestInfo.Parse(JsonValue.Parse("{\"requestId\":\"" + id + "\",\"callId\":\"" + callId + "\",\"tool\":\"" + tool + "\",\"risk\":2,\"token\":\"t-" + id + "\"}"));
        }

        private static ToolCallInfo Call(string callId, string name)
        {
            return ToolCallInfo.Parse(JsonValue.Parse("{\"callId\":\"" + callId + "\",\"name\":\"" + name + "\"}"), null);
        }

        [Fact]
        public void AnApprovedRequestLetsItsCallThroughOnce()
        {
            ConfirmationService s = NewService();
            Assert.True(s.TryRegister(Request("r1", "c1", "game_set_recipe"), out _));
            // While r1 is pending, a second request is refused with CodeBusy.
            Assert.False(s.TryRegister(Request("r2", "c2", "game_set_recipe"), out string busy));
            Assert.Equal(Protocol.CodeBusy, busy);
            Assert.False(s.TryResolve("other", true, out _));
            Assert.True(s.TryResolve("r1", true, out ConfirmRequestInfo resolved));
            Assert.Equal("t-r1", resolved.Token);
            Assert.Null(s.Current);
            // The grant matches call c1 and is spent on first use, so the same call again gets
            // CodeConfirmationRequired.
            Assert.True(s.TryConsume(Call("c1", "game_set_recipe"), out _));
            Assert.False(s.TryConsume(Call("c1", "game_set_recipe"), out string again));
            Assert.Equal(Protocol.CodeConfirmationRequired, again);
        }

        [Fact]
        public void DeniedMismatchedAndStaleGrantsAreRefusedWithTheirCodes()
        {
            ConfirmationService s = NewService();
            s.TryRegister(Request("r1", "c1", "game_drop_item"), out _);
            s.TryResolve("r1", false, out _);
            Assert.False(s.TryConsume(Call("c1", "game_drop_item"), out string denied));
            Assert.Equal(Protocol.CodeConfirmationDenied, denied);

            s.TryRegister(Request("r2", "c2", "game_drop_item"), out _);
            s.TryResolve("r2", true, out _);
            // r2 approved game_drop_item, so call c2 to a different tool is refused as invalid
            // rather than consumed.
            Assert.False(s.TryConsume(Call("c2", "game_set_recipe"), out string invalid));
            Assert.Equal(Protocol.CodeConfirmationInvalid, invalid);

            s.TryRegister(Request("r3", "c3", "game_drop_item"), out _);
            s.TryResolve("r3", true, out _);
            // An approval older than ConfirmTimeoutMs is refused as expired.
            _now += Protocol.ConfirmTimeoutMs + 1;
            Assert.False(s.TryConsume(Call("c3", "game_drop_item"), out string expired));
            Assert.Equal(Protocol.CodeConfirmationExpired, expired);
        }

        [Fact]
        public void AnUnansweredRequestExpiresAsDeniedAfterSixtySeconds()
        {
            ConfirmationService s = NewService();
            s.TryRegister(Request("r1", "c1", "game_set_research"), out _);
            _now += Protocol.ConfirmTimeoutMs;
            // At exactly ConfirmTimeoutMs the request is still live. Only one step past it does
            // Expire return the request, which then counts as denied.
            Assert.Null(s.Expire());
            _now += 1;
            Assert.Equal("r1", s.Expire().RequestId);
            Assert.Null(s.Current);
            Assert.False(s.TryConsume(Call("c1", "game_set_research"), out string code));
            Assert.Equal(Protocol.CodeConfirmationDenied, code);
        }

        [Fact]
        public void AScriptLeaseCoversWritesUntilReleasedOrOld()
        {
            ConfirmationService s = NewService();
            s.TryRegister(Request("r1", "c1", Protocol.ToolRunScript), out _);
            s.TryResolve("r1", true, out _);
            // An approved run-script request acts as a lease, so a different call id and tool
            // pass. Releasing it by its token ends the lease.
            Assert.True(s.TryConsume(Call("x1", "game_storage_move"), out _));
            s.Release("t-r1");
            Assert.False(s.TryConsume(Call("x2", "game_storage_move"), out _));

            s.TryRegister(Request("r2", "c2", Protocol.ToolRunScript), out _);
            s.TryResolve("r2", true, out _);
            // A lease older than ScriptLeaseMs no longer covers writes.
            _now += Protocol.ScriptLeaseMs + 1;
            Assert.False(s.TryConsume(Call("x3", "game_storage_move"), out _));
            s.Clear();
            Assert.Null(s.Current);
        }
    }
}
