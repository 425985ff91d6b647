/*
 * Plain data holders describing an extension and its tools, including each tool's risk, timeout in
 * milliseconds and JSON parameter schema.
 */
using DallaTor.Common.Json;

namespace DallaTor.Common.Protocol {
    public sealed class ExtensionToolSummary {
        public string Name, Label, Description;
        public int Risk;
        public int TimeoutMs;
        public JsonValue Parameters;
    }
    public sealed class ExtensionSummary {
        public string Id, Guid, Name, Version;
        public int ConfigCount;
        public ExtensionToolSummary[] Tools;
    }
}
