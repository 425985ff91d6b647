/*
 * Tracks write confirmations in three steps. TryRegister holds one pending request, TryResolve or
 * Expire turns it into a single-use grant keyed by call id, and TryConsume checks and removes that
 * grant when the tool call arrives. An accepted run_script request with a token also opens a lease
 * that lets write calls without a grant pass. All timing goes through Clock.
 */
using System;
using System.Collections.Generic;
using DallaTor.Common.Protocol;

namespace DallaTor.Core
{
    /// <summary>
    /// 写操作确认：登记 sidecar 的 confirm_request，记录玩家（或自动放行）的决定，
    /// 并在对应的 tool_call 到达时核销一次性许可。同一时间只有一个待决请求。
    /// run_script 的许可是“脚本写租约”：在 ScriptLeaseMs 内放行脚本发起的写操作，直到 confirm_release。
    /// </summary>
    internal sealed class ConfirmationService
    {
        /// <summary>
        /// A recorded decision: the request it answers, whether it was accepted, and the Clock time
        /// of the decision, from which TryConsume measures expiry.
        /// </summary>
        private sealed class Grant
        {
            public ConfirmRequestInfo Request;
            public bool Allowed;
            public long At;
        }

        private readonly Dictionary<string, Grant> _grants = new Dictionary<string, Grant>(StringComparer.Ordinal);
        /// <summary>
        /// Lease start times by token; entries leave only through Release or Clear, and
        /// HasLiveLease ignores any older than ScriptLeaseMs.
        /// </summary>
        private readonly Dictionary<string, long> _leases = new Dictionary<string, long>(StringComparer.Ordinal);
        /// <summary>
        /// Clock time at which Current was registered; only Expire reads it, and only while Current
        /// is not null.
        /// </summary>
        private long _currentAt;

        /// <summary>毫秒时钟；测试可替换。</summary>
        internal Func<long> Clock = () => Environment.TickCount64;

        /// <summary>等待玩家决定的请求；没有则为 null。</summary>
        public ConfirmRequestInfo Current { get; private set; }

        public bool TryRegister(ConfirmRequestInfo request, out string error)
        {
            error = null;
            // Rejecting an empty CallId also means no grant is ever stored under the empty key
            // that TryConsume falls back to for a null CallId.
            if (request == null || string.IsNullOrEmpty(request.RequestId) || string.IsNullOrEmpty(request.CallId))
            {
                error = Protocol.CodeConfirmationInvalid;
                return false;
            }
            if (Current != null)
            {
                error = Protocol.CodeBusy;
                return false;
            }
            Current = request;
            _currentAt = Clock();
            return true;
        }

        /// <summary>按 requestId 结束当前请求并记录决定；requestId 不匹配时返回 false。</summary>
        public bool TryResolve(string requestId, bool accepted, out ConfirmRequestInfo request)
        {
            request = null;
            if (Current == null || !string.Equals(Current.RequestId, requestId, StringComparison.Ordinal)) return false;
            request = Current;
            Current = null;
            long now = Clock();
            // A later decision for the same call id overwrites the earlier grant; denials are
            // stored too, so the call gets confirmation_denied rather than confirmation_required.
            _grants[request.CallId] = new Grant { Request = request, Allowed = accepted, At = now };
            if (accepted && request.Tool == Protocol.ToolRunScript && !string.IsNullOrEmpty(request.Token))
                _leases[request.Token] = now;
            return true;
        }

        /// <summary>
        /// 核销写操作 tool_call 的许可。没有许可 → confirmation_required；被拒 → confirmation_denied；
        /// 工具名不符 → confirmation_invalid；许可超过 ConfirmTimeoutMs 未使用 → confirmation_expired。
        /// 有效的脚本写租约放行任何写操作。
        /// </summary>
        public bool TryConsume(ToolCallInfo call, out string code)
        {
            code = null;
            if (call == null)
            {
                code = Protocol.CodeConfirmationInvalid;
                return false;
            }
            long now = Clock();
            Grant grant;
            if (!_grants.TryGetValue(call.CallId ?? string.Empty, out grant))
            {
                if (HasLiveLease(now)) return true;
                code = Protocol.CodeConfirmationRequired;
                return false;
            }
            // A grant is single use, whatever the outcome.
            _grants.Remove(call.CallId);
            // Checks run in order, so a denial wins over a tool mismatch, which wins over age.
            // Example: with At 1000, a matching call at 1000 + ConfirmTimeoutMs passes, and one a
            // millisecond later is expired.
            if (!grant.Allowed) code = Protocol.CodeConfirmationDenied;
            else if (!string.Equals(grant.Request.Tool, call.Name, StringComparison.Ordinal)) code = Protocol.CodeConfirmationInvalid;
            else if (now - grant.At > Protocol.ConfirmTimeoutMs) code = Protocol.CodeConfirmationExpired;
            return code == null;
        }

        private bool HasLiveLease(long now)
        {
            foreach (KeyValuePair<string, long> kv in _leases)
                if (now - kv.Value <= Protocol.ScriptLeaseMs) return true;
            return false;
        }

        /// <summary>当前请求等待超过 ConfirmTimeoutMs 时按拒绝结束并返回它；否则返回 null。</summary>
        public ConfirmRequestInfo Expire()
        {
            // Resolving as not accepted stores a denied grant, so the tool call that follows is
            // refused with confirmation_denied.
            if (Current == null || Clock() - _currentAt <= Protocol.ConfirmTimeoutMs) return null;
            ConfirmRequestInfo expired;
            TryResolve(Current.RequestId, false, out expired);
            return expired;
        }

        /// <summary>结束一个脚本写租约。</summary>
        public void Release(string token)
        {
            if (!string.IsNullOrEmpty(token)) _leases.Remove(token);
        }

        /// <summary>丢弃待决请求、全部许可与租约（存档切换、断线、卸载）。</summary>
        public void Clear()
        {
            Current = null;
            _grants.Clear();
            _leases.Clear();
        }
    }
}
