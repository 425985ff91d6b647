/*
 * Carries the outcome of a provider connection test, read from a T_PROVIDER_TEST_RESULT object:
 * success flag, HTTP status, latency in milliseconds, message, source and resolved base URL. Parse
 * copies each field directly and applies no validation or defaults of its own.
 */
using DallaTor.Common.Json;

namespace DallaTor.Common.Protocol {
    /// <summary>
    /// 一次测试连接的解析结果（T_PROVIDER_TEST_RESULT）。
    /// </summary>
    public sealed class ProviderTestResult {
        /// <summary>测试的服务商 ID。</summary>
        public string Provider { get; private set; }
        /// <summary>测试是否成功。</summary>
        public bool Ok { get; private set; }
        /// <summary>HTTP 状态码。</summary>
        public int Status { get; private set; }
        /// <summary>耗时（毫秒）。</summary>
        public int LatencyMs { get; private set; }
        /// <summary>返回的说明或失败原因。</summary>
        public string Message { get; private set; }
        /// <summary>结果来源。</summary>
        public string Source { get; private set; }
        /// <summary>实际使用的 Base URL。</summary>
        public string ResolvedBaseUrl { get; private set; }

        /// <summary>解析 T_PROVIDER_TEST_RESULT 载荷；value 为缺失或非对象时返回空结果。</summary>
        public static ProviderTestResult Parse(JsonValue value) {
            ProviderTestResult result = new ProviderTestResult();
            // A missing or non-object value gives Ok false, Status and LatencyMs zero and null
            // strings. Callers cannot tell this apart from a parsed failure that carries the same
            // values.
            if (value == null || !value.IsObject) {
                return result;
            }
            result.Provider = value["provider"].AsString();
            result.Ok = value["ok"].AsBool();
            // Status and latency are stored exactly as read, with no range checks.
            result.Status = value["status"].AsInt();
            result.LatencyMs = value["latencyMs"].AsInt();
            result.Message = value["message"].AsString();
            result.Source = value["source"].AsString();
            result.ResolvedBaseUrl = value["resolvedBaseUrl"].AsString();
            return result;
        }
    }
}
