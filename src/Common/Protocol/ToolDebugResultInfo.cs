/*
 * Decodes the JSON result of a debug tool run into a read-only record, including optional nested
 * error and image objects. Parse fills the properties, and DetailsText renders the Details value,
 * which is kept as the JSON value received rather than converted.
 */
using DallaTor.Common.Json;
namespace DallaTor.Common.Protocol
{
    public sealed class ToolDebugResultInfo
    {
        public bool Ok { get; private set; }
        public string Tool { get; private set; }
        public string Source { get; private set; }
        public long DurationMs { get; private set; }
        public string Content { get; private set; }
        public JsonValue Details { get; private set; }
        public bool Truncated { get; private set; }
        public string ErrorCode { get; private set; }
        public string ErrorMessage { get; private set; }
        public string ImageMimeType { get; private set; }
        public int ImageWidth { get; private set; }
        public int ImageHeight { get; private set; }
        public long ImageBytes { get; private set; }
        /// <summary>
        /// Returns the text "null" for missing details and the string's own contents for string
        /// values. Any other kind of value is serialized with ToJson.
        /// </summary>
        public string DetailsText()
        {
            if (Details == null || Details.IsNull)
            {
                return "null";
            }
            if (!Details.IsString)
            {
                return Details.ToJson();
            }
            return Details.AsString(null);
        }
        public static ToolDebugResultInfo Parse(JsonValue payload)
        {
            ToolDebugResultInfo info = new ToolDebugResultInfo();
            if (payload == null || payload.IsNull)
            {
                return info;
            }
            info.Ok = payload["ok"].AsBool(false);
            info.Tool = payload["tool"].AsString(string.Empty);
            // Source defaults to "unknown" rather than empty, while Tool and Content default to
            // empty strings.
            info.Source = payload["source"].AsString("unknown");
            info.DurationMs = payload["durationMs"].AsLong(0L);
            info.Content = payload["content"].AsString(string.Empty);
            info.Details = payload["details"];
            info.Truncated = payload["truncated"].AsBool(false);
            // The error fields stay null unless error is a JSON object, so an error sent as a
            // plain string is ignored.
            JsonValue error = payload["error"];
            if (error != null && error.IsObject)
            {
                info.ErrorCode = error["code"].AsString(null);
                info.ErrorMessage = error["message"].AsString(null);
            }
            // Image metadata is read only from an object; otherwise the size fields stay 0 and
            // ImageMimeType stays null.
            JsonValue image = payload["image"];
            if (image != null && image.IsObject)
            {
                info.ImageMimeType = image["mimeType"].AsString(null);
                info.ImageWidth = image["width"].AsInt(0);
                info.ImageHeight = image["height"].AsInt(0);
                info.ImageBytes = image["bytes"].AsLong(0L);
            }
            return info;
        }
    }
}
