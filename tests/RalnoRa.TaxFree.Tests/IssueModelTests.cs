/*
 * Checks that the issue-model JSON repair keeps the valid escapes \", \\ and \n and doubles only
 * the stray backslash in C:\data, so the text parses.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace RalnoRa.TaxFree.Tests
{
    public class IssueModelTests
    {
        [Fact]
        public void IssueModelJsonRepairDoublesOnlyTheBackslashesThatEscapeNothing()
        {
            var repaired = GlobalBlue.Utils.SanitizeIssueModelJSON(@"{""note"":""C:\data \""A\"" \\ 1\n""}");
            Assert.Equal("C:\\data \"A\" \\ 1\n", (string)JObject.Parse(repaired)["note"]);
        }
    }
}
