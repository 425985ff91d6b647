/*
 * Plain data holders for extension tools. AdapterStatus records an adapter's kind, how many tools
 * it supplies and a detail text. Manifest groups the ManifestTool entries for one plugin, and each
 * ManifestTool carries an invoke call and an undo call, each naming a type, a method and JSON
 * arguments. ManifestTool.ToSummary copies a tool's descriptive fields into an
 * ExtensionToolSummary.
 */
using System.Collections.Generic;
using DallaTor.Common.Json;
using DallaTor.Common.Protocol;

namespace DallaTor.Game.Tools
{
    // 扩展适配器状态与清单模型。

    // ---- 适配器状态 ----
    internal sealed class AdapterStatus
    {
        public AdapterKind Kind;
        public int ToolCount;
        public string Detail;

        /// <summary>
        /// With only a kind given, the status has zero tools and a null detail.
        /// </summary>
        internal static AdapterStatus Of(AdapterKind kind, int toolCount = 0, string detail = null)
        {
            return new AdapterStatus { Kind = kind, ToolCount = toolCount, Detail = detail };
        }
    }

    // ---- 清单模型 ----
    internal sealed class ManifestCall
    {
        public string Type;
        public string Method;
        public JsonValue Args;
    }

    internal sealed class ManifestTool
    {
        public string Name;
        public string Label;
        public string Description;
        public int Risk;
        /// <summary>
        /// Starts at 8000 ms unless the field is assigned afterwards.
        /// </summary>
        public int TimeoutMs = 8000;
        public JsonValue Parameters;
        public ManifestCall Invoke;
        public ManifestCall Undo;

        /// <summary>
        /// A null Parameters becomes a new empty JSON object, so the summary never carries null
        /// parameters.
        /// </summary>
        internal ExtensionToolSummary ToSummary()
        {
            return new ExtensionToolSummary
            {
                Name = Name,
                Label = Label,
                Description = Description,
                Risk = Risk,
                TimeoutMs = TimeoutMs,
                Parameters = Parameters ?? JsonValue.NewObject()
            };
        }
    }

    internal sealed class Manifest
    {
        public string Guid;
        public string Assembly;
        public string VersionRange;
        public string Source;
        public List<ManifestTool> Tools = new List<ManifestTool>();
    }
}
