/*
 * Checks how markdown becomes Unity rich text along with a tag-free plain copy, how link spans are
 * numbered by kind, and how entity URLs are either reduced to a lower-case canonical path or
 * refused.
 */
using DallaTor.Common.Text;
using Xunit;

namespace DallaTor.Tests.Common
{
    public class GameRichTextTests
    {
        [Fact]
        public void MarkdownBecomesUnityRichTextWithAPlainTwin()
        {
            RichTextResult r = GameRichText.Format("# Title\n**bold** and *it* `code`\n- item");
            // Headings become white size-20 text, and bold becomes white colour rather than <b>.
            // Inline code gets its own colour, and blocks are joined by a blank line.
            Assert.Equal("<color=#FFFFFF><size=20>Title</size></color>\n\n<color=#FFFFFF>bold</color> and <i>it</i> <color=#9CDCFE>code</color>\n\n• item", r.Rich);
            Assert.Equal("Title\n\nbold and it code\n\n• item", r.Plain);
            Assert.False(r.HasLinks);
        }

        [Fact]
        public void WebTechAndEntityLinksGetIdsInTheirOwnRanges()
        {
            RichTextResult r = GameRichText.Format("[site](https://a.b/c) [P](dsp://entity/planet/103) [B](dsp://entity/building/103/7) [bad](dsp://entity/vein/0/1) [t](tech:1001)");
            // Web links are numbered from 900000 and entity links from 800000, in order of
            // appearance. A tech: link uses its own number as the id. The refused vein URL, whose
            // first id is 0, keeps only its label.
            Assert.Equal("<link=900000>site</link> <link=800000>P</link> <link=800001>B</link> bad <link=1001>t</link>", r.Rich);
            Assert.Equal(new[] { "https://a.b/c", "dsp://entity/planet/103", "dsp://entity/building/103/7" }, r.Links.ConvertAll(l => l.Url));
            Assert.True(r.HasEntityLinks);
            Assert.True(r.HasTechLinks);
        }

        [Theory]
        [InlineData("dsp://entity/planet/103", "dsp://entity/planet/103")]
        [InlineData(" DSP://entity/Vein/103/12/ ", "dsp://entity/vein/103/12")]
        [InlineData("dsp://entity/planet/103/4", null)]
        [InlineData("dsp://entity/building/103", null)]
        [InlineData("dsp://entity/star/1", null)]
        [InlineData("dsp://entity/building/103/-4", null)]
        public void EntityUrlsAreValidatedAndNormalised(string url, string expected)
        {
            // Trimming, lower-casing and dropping a trailing slash normalise the URL. A planet
            // takes exactly one id, and buildings and veins take two. Star kinds, missing or extra
            // ids and negative ids are refused.
            Assert.Equal(expected != null, GameRichText.TryParseEntityUrl(url, out string path));
            Assert.Equal(expected, path);
        }
    }
}
