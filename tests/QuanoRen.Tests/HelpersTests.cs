using Xunit;

namespace QuanoRen.Tests
{
    public class HelpersTests
    {
        [Fact]
        public void QueryStringIsReadIntoUnescapedPairs()
        {
            var pairs = JigUtilities.ParseQueryString("?jig=abc%20d&email=a%2Bb%40example.com&flag");

            Assert.Equal("abc d", pairs["jig"]);
            Assert.Equal("a+b@example.com", pairs["email"]);
            Assert.Equal(string.Empty, pairs["flag"]);
        }

        [Fact]
        public void TextIsMadeSafeForTheJigJson()
        {
            Assert.Equal("Say 'hi'\nthere", "Say \"hi\"\\\r\nthere\u0001".SanitizeForJson());
            Assert.Equal(new[] { 3, 7 }, "abc-def-g".AllIndexesOf("-", System.StringComparison.Ordinal));
        }
    }
}
