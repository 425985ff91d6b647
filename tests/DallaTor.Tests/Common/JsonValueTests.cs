/*
 * Exercises the JSON tree. Nested text is parsed and written back compactly, with keys in their
 * original order. Chained lookups on missing keys end in a JSON null, and malformed text is
 * refused. Set edits values in place, and large integers stay exact.
 */
using System;
using DallaTor.Common.Json;
using Xunit;

namespace DallaTor.Tests.Common
{
    public class JsonValueTests
    {
        [Fact]
        public void NestedDocumentRoundTripsCompactAndInOrder()
        {
            string text = "{\"b\":[1,2.5,-3e2,{\"x\":null}],\"a\":{\"t\":true,\"f\":false},\"s\":\"q\\\"\\\\\\n\\t\\u00e9\\u0001/\"}";
            JsonValue v = JsonValue.Parse(text);
            Assert.Equal(JsonKind.Array, v["b"].Kind);
            Assert.Equal(2.5, v["b"][1].AsDouble());
            Assert.Equal(-300, v["b"][2].AsInt());
            Assert.True(v["b"][3]["x"].IsNull);
            Assert.True(v["a"]["t"].AsBool());
            Assert.Equal("q\"\\\n\té\u0001/", v["s"].AsString());
            string written = v.ToJson();
            // -3e2 is written back as the integer -300. é goes out unescaped, while U+0001 stays
            // an escape and '/' is not escaped.
            Assert.Equal("{\"b\":[1,2.5,-300,{\"x\":null}],\"a\":{\"t\":true,\"f\":false},\"s\":\"q\\\"\\\\\\n\\t\u00e9\\u0001/\"}", written);
            Assert.Equal(written, JsonValue.Parse(written).ToJson());
        }

        [Fact]
        public void MissingKeysAndIndexesChainToJsonNullAndDefaults()
        {
            JsonValue v = JsonValue.Parse("{\"n\":7,\"s\":\"x\"}");
            // Indexing a missing key, or going deeper past it, gives a JSON null rather than
            // throwing. Typed reads of the wrong kind give the supplied default, or null.
            Assert.True(v["nope"]["deeper"][3].IsNull);
            Assert.Equal("d", v["nope"].AsString("d"));
            Assert.Equal(5, v["s"].AsInt(5));
            Assert.Null(v["n"].AsString());
            Assert.False(v.Has("nope"));
            Assert.Equal(0, v["s"].Count);
        }

        [Theory]
        [InlineData("{\"a\":1,}")]
        [InlineData("[1 2]")]
        [InlineData("{\"a\" 1}")]
        [InlineData("\"unterminated")]
        [InlineData("01")]
        [InlineData("tru")]
        [InlineData("{} x")]
        [InlineData("")]
        public void MalformedTextIsRefused(string text)
        {
            // Each case breaks one rule: a trailing comma, a missing comma or colon, an
            // unterminated string, a leading zero, a cut-off literal, trailing text or empty
            // input. TryParse leaves the value null, and Parse throws FormatException.
            Assert.False(JsonValue.TryParse(text, out JsonValue v));
            Assert.Null(v);
            Assert.Throws<FormatException>(() => JsonValue.Parse(text));
        }

        [Fact]
        public void SetReplacesInPlaceAndNullsAreWrittenAsNull()
        {
            JsonValue o = JsonValue.NewObject().Set("a", 1).Set("b", (string)null).Set("c", 3L);
            o.Set("a", "x").SetIfNotNull("d", null).SetIfNotNull("e", "y");
            o.Set("arr", JsonValue.NewArray().Add(1).Add("two").Add(0.5).Add(JsonValue.Null));
            // Setting an existing key replaces its value where it stands, so a stays first.
            // SetIfNotNull skips a null value, while Set writes it as null.
            Assert.Equal("{\"a\":\"x\",\"b\":null,\"c\":3,\"e\":\"y\",\"arr\":[1,\"two\",0.5,null]}", o.ToJson());
            Assert.Throws<InvalidOperationException>(() => JsonValue.Null.Set("k", 1));
        }

        [Fact]
        public void LargeIntegersKeepTheirDigits()
        {
            JsonValue v = JsonValue.Parse("{\"t\":1765000000123,\"big\":1e300}");
            Assert.Equal(1765000000123L, v["t"].AsLong());
            Assert.Equal("{\"t\":1765000000123,\"big\":1E+300}", v.ToJson());
            // AsLong keeps 1765000000123 exact, and AsInt clamps it to int.MaxValue rather than
            // wrapping.
            Assert.Equal(int.MaxValue, v["t"].AsInt());
        }
    }
}
