using RepoRPG;
using Xunit;

namespace RepoRPG.Tests
{
    // The guide's and menus' search: every term must match, long terms survive a typo, short ones stay exact.
    public class SearchTests
    {
        [Fact]
        public void TyposMatchLongTermsButShortTermsStayExact()
        {
            var doc = TextSearch.Doc("Teleport to the extraction point");
            Assert.True(TextSearch.Matches(doc, TextSearch.Tokens("teliport")));
            Assert.False(TextSearch.Matches(doc, TextSearch.Tokens("teleport ice")));
            Assert.True(TextSearch.Matches(TextSearch.Doc("Scrap"), TextSearch.Tokens("money")));
        }
    }
}
