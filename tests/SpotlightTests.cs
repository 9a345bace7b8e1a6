using System;
using System.IO;
using Xunit;

namespace SolnoVik.Tests
{
    /** each job through the web part as the stand-in page joins it (see ../shared/DESIGN.md, Jobs) */
    public class SpotlightTests
    {
        private static readonly Site Shared = new Site();

        private static string Card(string page, string id, string query = "")
        {
            return Site.Part(Shared.Render(page, query), id);
        }

        [Fact]
        public void ShowsTheCardOfTheUserThatThePageSelects()
        {
            string page = Shared.Page("Select", "SpecificUser='contoso\\bob' Template='{FirstName} {LastName}, {Title}'",
                "SpecificUser='current' Template='[{FirstName}]'", "SpecificUser='{accountname}' Template='[{FirstName}]'");

            Assert.Contains("Bob Brown, Account Manager", Card(page, "Select1"));
            Assert.Contains("Carol", Card(page, "Select1", "user=CONTOSO\\carol"));
            Assert.Contains("[Alice]", Card(page, "Select2"));
            Assert.Contains("[Alice]", Card(page, "Select3"));
            Assert.Contains("[Dave]", Card(page, "Select3", "accountname=contoso\\dave"));
        }

        [Fact]
        public void AnUnknownUserShowsTheErrorLine()
        {
            string page = Shared.Page("Unknown", "SpecificUser='contoso\\zed' Template='{FirstName}'");

            Assert.Equal("Error retrieving User Profile: No User Profile found for contoso\\zed", Card(page, "Unknown1"));
        }
    }
}
