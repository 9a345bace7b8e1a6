/*
 * Exercises the spotlight web part end to end. Each test builds a named page whose parts are set
 * up by the attribute strings passed to Page, renders it, and checks the HTML of one part, cut out
 * by the page name plus the part's position (Select1, Select2 and so on). Users and groups come
 * from the farm data, in which contoso\alice is the signed-in user. Most tests share one site,
 * while tests that need another farm or other app settings build their own Site first.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace SolnoVik.Tests
{
    /** each use of the web part, rendered as the stand-in page joins it */
    public class SpotlightTests
    {
        /// <summary>
        /// One site for all tests in this class, which xUnit runs one after another. Each test
        /// therefore uses its own page name, which also keeps the per-part personalization files in
        /// App_Data apart.
        /// </summary>
        private static readonly Site Shared = new Site();
        /// <summary>
        /// Pins the card to contoso\bob and brackets the first name, so a test can look for "[Bob]"
        /// and be sure it is the rendered card rather than other page text.
        /// </summary>
        private const string Bob = "SpecificUser='contoso\\bob' Template='[{FirstName}]' ";

        /// <summary>
        /// Renders the page on the shared site, with the optional query string, and returns only
        /// the part whose id is given.
        /// </summary>
        private static string Card(string page, string id, string query = "")
        {
            return Site.Part(Shared.Render(page, query), id);
        }

        /// <summary>
        /// Whole days from the given date to today, truncated. The rotation tests use this to
        /// predict which listed user the web part picks on the current day.
        /// </summary>
        private static int DaysSince(int year, int month, int day)
        {
            return (int)DateTime.Today.Subtract(new DateTime(year, month, day)).TotalDays;
        }

        [Fact]
        public void ShowsTheCardOfTheUserThatThePageSelects()
        {
            string page = Shared.Page("Select", "SpecificUser='contoso\\bob' Template='{FirstName} {LastName}, {Title}'",
                "SpecificUser='current' Template='[{FirstName}]'", "SpecificUser='{accountname}' Template='[{FirstName}]'");

            // Without a query the fixed user is shown; the user query value then overrides it,
            // even in a different case than the farm login.
            Assert.Contains("Bob Brown, Account Manager", Card(page, "Select1"));
            Assert.Contains("Carol", Card(page, "Select1", "user=CONTOSO\\carol"));
            Assert.Contains("[Alice]", Card(page, "Select2"));
            // With no accountname in the query, the token resolves to the signed-in user, Alice.
            Assert.Contains("[Alice]", Card(page, "Select3"));
            Assert.Contains("[Dave]", Card(page, "Select3", "accountname=contoso\\dave"));
        }

        [Fact]
        public void AnUnknownUserShowsTheErrorLine()
        {
            string page = Shared.Page("Unknown", "SpecificUser='contoso\\zed' Template='{FirstName}'");

            // An unknown login ends the card with exactly this one line and nothing else.
            Assert.Equal("Error retrieving User Profile: No User Profile found for contoso\\zed", Card(page, "Unknown1"));
        }

        [Fact]
        public void TheEvaluationCountsFromTheStoredInstallDate()
        {
            string page = Shared.Page("Trial", Bob);
            string store = Path.Combine(Shared.Dir, "App_Data", "Personalization", "Trial.aspx.Trial1.xml");
            // Writes an install date the given number of days back into the part's store, then
            // renders in edit mode, where the evaluation notice shows.
            Func<int, string> installedDaysAgo = days =>
            {
                File.WriteAllText(store, "<personalization><InstallDate>" +
                    DateTime.Now.AddDays(-days).ToString(CultureInfo.InvariantCulture) + "</InstallDate></personalization>");
                return Shared.Render(page, "ToolPaneView=2");
            };

            // The first edit-mode render has no stored date, shows the full 30 days and writes the
            // date, which the next assert checks.
            Assert.Contains("30 day Evaluation period: 30 days left", Shared.Render(page, "ToolPaneView=2"));
            Assert.Contains("<InstallDate>", File.ReadAllText(store));
            // Installed 10 days ago leaves 30 - 10 = 20 days.
            Assert.Contains("30 day Evaluation period: 20 days left", installedDaysAgo(10));

            // At 31 days the period is over, so the notice and the evaluation text replace the
            // card: Bob's name must not render.
            string expired = Site.Part(installedDaysAgo(31), "Trial1");
            Assert.StartsWith("30 day Evaluation period has expired!<br>", expired);
            Assert.Contains("Evaluation Version", expired);
            Assert.DoesNotContain("[Bob]", expired);
        }

        [Fact]
        public void EditModeShowsTheToolPane()
        {
            string page = Shared.Page("Pane", Bob);

            // The version line belongs to the tool pane, so a normal view must not show it.
            Assert.DoesNotContain("Version 1.2.11", Shared.Render(page));
            string html = Shared.Render(page, "ToolPaneView=2");
            Assert.Contains("<div id=\"Pane1_editorPart\">", html);
            Assert.Contains("User Spotlight Web Part (UPS)", html);
            Assert.Contains("Version 1.2.11", html);
        }

        [Fact]
        public void AConnectedProviderChoosesTheUser()
        {
            string page = Shared.Page("Connect", Bob);

            // The profile query value chooses the user over the fixed SpecificUser; without it the
            // card falls back to Bob.
            Assert.Contains("[Dave]", Card(page, "Connect1", "profile=contoso\\dave"));
            Assert.Contains("[Bob]", Card(page, "Connect1"));
        }

        [Fact]
        public void PreRenderRestoresTheTitleAndSetsTheClassOnEveryView()
        {
            // The part asks for a different title and a CSS class through Options.
            string page = Shared.Page("Title", Bob + "Title='ALTEVEL User Spotlight' Options='wpclass=TeamCard'");
            string store = Path.Combine(Shared.Dir, "App_Data", "Personalization", "Title.aspx.Title1.xml");

            // Two renders check that both the class and the stored title hold on a repeat view,
            // not only on the first.
            for (int view = 0; view < 2; view++)
            {
                Assert.Contains("<div id=\"Title1\" class=\"TeamCard\">", Shared.Render(page));
                Assert.Contains("<Title>Spotlight On</Title>", File.ReadAllText(store));
            }
        }

        [Fact]
        public void ListedUsersRotateByDayAndWeek()
        {
            string[] users = { "Alice", "Bob", "Carol" };
            // Three listed users, with the rotation period appended per part.
            string listed = "SpecificUser='contoso\\alice;contoso\\bob;contoso\\carol' Template='[{FirstName}]' Period=";
            string html = Shared.Render(Shared.Page("Rotate", listed + "'every_Day'", listed + "'every_Week'"));

            // Daily rotation indexes the list by days since the base date modulo 3. For example,
            // 80000 days gives 80000 % 3 = 2, which is Carol.
            Assert.Contains("[" + users[DaysSince(1800, 1, 1) % 3] + "]", Site.Part(html, "Rotate1"));
            // Weekly rotation counts whole weeks from a later base date before taking modulo 3.
            // For example, 79996 days gives 11428 weeks and 11428 % 3 = 1, which is Bob.
            Assert.Contains("[" + users[DaysSince(1800, 1, 5) / 7 % 3] + "]", Site.Part(html, "Rotate2"));
        }

        [Fact]
        public void TheRandomSpotlightLeavesOutExcludedUsers()
        {
            string html = Shared.Render(Shared.Page("Random",
                "ExcludedUsers='contoso\\alice;CONTOSO\\bob' Period='every_Day' Options='testuser=0' Template='[{FirstName}]'",
                "ExcludedUsers='contoso\\alice;contoso\\bob;contoso\\carol;contoso\\dave;erin' Template='[{FirstName}]'",
                "ExcludedUsers='contoso\\alice/1' Template='[{FirstName}]'",
                "ExcludedUsers='contoso\\alice/3' Template='[{FirstName}]'"));

            // With Alice and Bob excluded and no test user, Carol is chosen.
            Assert.Contains("[Carol]", Site.Part(html, "Random1"));
            // Excluding every user leaves none to choose, which gives this error line.
            Assert.Equal("Error retrieving User Profile: No active User Profiles found", Site.Part(html, "Random2"));
            // The two slash suffixes on an excluded user are pinned to these exact outputs: an
            // empty part and the text "..bye bye".
            Assert.Equal("", Site.Part(html, "Random3"));
            Assert.Equal("..bye bye", Site.Part(html, "Random4"));
        }

        [Fact]
        public void MandatoryFieldRulesChooseTheUser()
        {
            // Pairs of a MandatoryFields rule and the first name it must select. The last rule has
            // no match and is checked on its own.
            string[] rules =
            {
                "Department=Marketing OR Sales", "Bob",
                "Department<>Engineering;Department<>Sales", "Carol",
                "Title~Manager", "Bob",
                "Title!~Engineer;Department=Engineering", "Erin",
                "AboutMe;Title~Manager", "Bob",
                "@Promoted=-30", "Carol",
                "SPS-HireDate=-30", "Bob",
                "!AboutMe;Title~Manager", null,
            };
            string html = Shared.Render(Shared.Page("Rules",
                Enumerable.Range(0, rules.Length / 2).Select(i => "MandatoryFields='" + rules[2 * i] + "' Template='[{FirstName}]'").ToArray()));

            // 16 entries make 8 parts, so the loop checks Rules1 to Rules7 and leaves the eighth,
            // whose expected name is null, to the assert below.
            for (int i = 0; i < rules.Length / 2 - 1; i++)
            {
                Assert.Contains("[" + rules[2 * i + 1] + "]", Site.Part(html, "Rules" + (i + 1)));
            }
            Assert.Equal("Error retrieving User Profile: No User Profiles meet the mandatory properties", Site.Part(html, "Rules8"));
        }

        [Fact]
        public void TheProfileListIsCachedForCacheDuration()
        {
            string page = Shared.Page("Cache", "CacheDuration='5' Options='trace=1' Template='[{FirstName}]'",
                "CacheDuration='0' Options='trace=1' Template='[{FirstName}]'");

            // The first render fills the profile cache, so the second can read from it.
            Shared.Render(page);
            string html = Shared.Render(page);
            Assert.Contains("UP fetched from cache:5", Site.Part(html, "Cache1"));
            // A duration of zero never reads from the cache.
            Assert.DoesNotContain("from cache", Site.Part(html, "Cache2"));
        }

        [Fact]
        public void ForceDistinctShowsDifferentUsersOnOnePage()
        {
            // After the exclusions, too few users remain for two parts to pick the same one at
            // random without the distinct setting. The Presence token adds an imn_ id to each
            // card.
            string spotlight = "ForceDistinct='true' ExcludedUsers='contoso\\carol;contoso\\dave;erin' Template='[{FirstName}]{Presence}'";
            string html = Shared.Render(Shared.Page("Distinct", spotlight, spotlight));

            Match first = Regex.Match(Site.Part(html, "Distinct1"), @"\[(\w+)\].*id='(imn_\d+)");
            Match second = Regex.Match(Site.Part(html, "Distinct2"), @"\[(\w+)\].*id='(imn_\d+)");
            Assert.True(first.Success && second.Success);
            // The two parts must show different users and must not share a presence element id.
            Assert.NotEqual(first.Groups[1].Value, second.Groups[1].Value);
            Assert.NotEqual(first.Groups[2].Value, second.Groups[2].Value);
        }

        [Fact]
        public void GroupFiltersLimitTheSpotlightToMembers()
        {
            string[] filters = { "Spotlight", "Spotlight/elevated", "@Engineering", "@@Engineering", "@Contractors/suppressdomain", "Nobody" };
            // One expected name for each of the first five filters. The sixth, Nobody, must render
            // an empty part.
            string[] shown = { "[Carol]", "[Carol]", "[Dave]", "[Dave]", "[Erin]" };
            string html = Shared.Render(Shared.Page("Group", filters.Select(f => "GroupFilter='" + f + "' Template='[{FirstName}]'").ToArray()));

            for (int i = 0; i < shown.Length; i++)
            {
                Assert.Contains(shown[i], Site.Part(html, "Group" + (i + 1)));
            }
            Assert.Equal("", Site.Part(html, "Group6"));
        }

        [Fact]
        public void BirthdaysAndAnniversariesShowOnTheDay()
        {
            // The years since 2020, given to the part as an option. The hire-date rule makes the
            // yearshired token render that count.
            int years = DateTime.Today.Year - 2020;
            string html = Shared.Render(Shared.Page("Birthday",
                "Period='Birthday' SpecificUser='contoso\\alice' Options='birthday=Happy birthday!' Template='[{FirstName}] {birthday}'",
                "Period='Birthday' " + Bob,
                "SpecificUser='contoso\\alice' MandatoryFields='SPS-HireDate=1' Options='years=" + years + "' Template='{yearshired}'"));

            Assert.Contains("[Alice] Happy birthday!", Site.Part(html, "Birthday1"));
            // Bob has no birthday today in the farm data, so the Birthday period leaves his part
            // empty.
            Assert.Equal("", Site.Part(html, "Birthday2"));
            Assert.Contains(">" + years + " years<", Site.Part(html, "Birthday3"));
        }

        [Fact]
        public void TemplateTokensAndLayoutsRender()
        {
            // Read before rendering. The timeofday option picks am before 12, pm before 18 and eve
            // after, so an hour of 15 expects pm.
            int hour = DateTime.Now.Hour;
            string html = Shared.Render(Shared.Page("Template",
                "SpecificUser='contoso\\alice' Options='maxvalues=2|timeofday=am;pm;eve' Template='{PictureURL}{FirstName} {LastName}|{Title?}|" +
                    "[WorkPhone=Phone: ]{WorkPhone}|[Manager=Boss: ]{Manager}|{AboutMe:5}|{SPS-Skills}|{email}{phone}|{timeofday}|{uid}'",
                "SpecificUser='contoso\\alice' Layout='Wrap' BGColor='/bg.png' Options='userphoto=0|photopath=https://photos.test|" +
                    "multiformat=color:red' Template='{PictureURL}{SPS-Skills}|{AboutMe}[3;read on]'",
                "SpecificUser='contoso\\bob' Layout='Bottom' BGColor='#123456' Template='[Manager=Boss: ]{Manager}|{PictureURL}'",
                "SpecificUser='contoso\\carol' Template='{Department}|{AboutMe}|{SPS-Skills?}'"));

            string right = Site.Part(html, "Template1");
            Assert.Contains("src='http://portal.test/_layouts/15/userphoto.aspx?accountname=contoso\\alice&size=L' style='width:56px'", right);
            // A trailing question mark turns the value into a people-search link. A bracketed
            // prefix shows only when its field has a value. AboutMe:5 keeps the first five words
            // and adds dots.
            Assert.Contains("<td valign=top class=AESpotlightBody style='padding-left:10px;'>Alice Adams|" +
                "<a href='/SearchCenter/Pages/PeopleResults.aspx?k=Title:\"Head%20of%20Engineering\"'>Head of Engineering</a>|" +
                "Phone: +1 555 0100||One two three four five.. &nbsp;|C#, SQL|<a href='mailto:alice@contoso.test'", right);
            Assert.Contains("<a href='tel:+1 555 0100'", right);
            Assert.Contains("|" + (hour < 12 ? "am" : hour < 18 ? "pm" : "eve") + "|i:0#.w|contoso\\alice</td>", right);

            string wrap = Site.Part(html, "Template2");
            Assert.Contains("background-image:url(\"/bg.png\");background-size:cover", wrap);
            // With userphoto=0 the photo comes from the photopath library as a thumbnail. The
            // multiformat option styles each skill tag.
            Assert.Contains("<td valign=top class=AESpotlightPicture><img class=AESpotlightPhoto border=0 src='https://photos.test/User%20Photos/" +
                "Profile%20Pictures/_t/alice_MThumb_jpg.jpg' style='float:left;margin-right:7px;width:56px'>" +
                "<span class=AESpotlightTag style='color:red'>C#</span>", wrap);
            // The bracketed pair after AboutMe keeps three words and links the read-on text to the
            // user's personal site.
            Assert.Contains("Testing</span>|One two three.. &nbsp;<a href='/personal/alice/'>read on</a></td>", wrap);

            string bottom = Site.Part(html, "Template3");
            // Bob has no photo, so the default person image shows above the body in the Bottom
            // layout. The manager's name keeps its space as &nbsp;.
            Assert.Contains("background-color:#123456'><tr><td valign=top class=AESpotlightPicture><img class=AESpotlightPhoto " +
                "border=0 src='/_layouts/15/images/person.gif' style='width:56px'></td></tr><tr><td valign=top " +
                "class=AESpotlightBody>Boss: Alice&nbsp;Adams|</td>", bottom);

            // profile values are text: About Me without its markup
            Assert.Contains(">R&amp;D|Draws maps &amp; charts.|<a href='/SearchCenter/Pages/PeopleResults.aspx?k=Skills:\"Q&amp;A\"'>Q&amp;A</a></td>",
                Site.Part(html, "Template4"));
        }

        [Fact]
        public void SharePoint2010ShowsLegacyPresenceAndTheDefaultPhoto()
        {
            // A farm version of 14 makes the part take the legacy presence path and use the
            // default photo from a web resource.
            Site site = new Site(farm => farm.Replace("version=\"16.0.4351.1000\"", "version=\"14.0.7015.1000\""));
            string html = site.Render(site.Page("Legacy", "SpecificUser='contoso\\bob' Template='{PictureURL}{Presence}'"));

            Assert.Contains("onload=\"IMNRC('bob@contoso.test')\"", html);
            Assert.Contains("WebResource.axd?d=", html);
        }

        [Fact]
        public void TilesAndSpfxFramesRender()
        {
            string page = Shared.Page("Tile", "SpecificUser='contoso\\alice;contoso\\bob' Template='unused'");
            // The wp query switches to tile output. Background, template, period and frame number
            // all come from the query, so the stored Template is never used.
            string html = Card(page, "Tile1", "wp=1&bgc=navy&template=[{Title}] R%26D&period=day&ifr=7");

            Assert.Contains("style='border-collapse:separate;width:100%;background-color:navy'", html);
            // Two listed users rotate daily by the parity of the day count: even shows Alice, odd
            // shows Bob. The literal & in the query template renders encoded.
            Assert.Contains(DaysSince(1800, 1, 1) % 2 == 0 ? "Alice Adams</p>[Head of Engineering] R&amp;D" : "Bob Brown</p>[Account Manager] R&amp;D", html);
            // The ifr number names the frame whose height the script fits to the part.
            Assert.Contains("getElementById('AEIF_7').height=document.getElementById('Tile1').scrollHeight", html);
            Assert.Contains("Evaluation Version", html);
        }

        [Fact]
        public void KeysThatAreNotValidStopTheCard()
        {
            // This site adds an app-settings key. The three parts use a key of the wrong form, a
            // key that is too short, and no key at all, and each stops with its own message.
            Site site = new Site(appSettings: "<add key='AESU' value='AESU-2-1-100-1-5'/>");
            string html = site.Render(site.Page("Key", Bob + "LicenseKey='NOPE-1'", Bob + "LicenseKey='AESU-2'", Bob));

            Assert.StartsWith("Invalid License Key<br><b>", Site.Part(html, "Key1"));
            Assert.StartsWith("License Key Error<br><b>", Site.Part(html, "Key2"));
            Assert.StartsWith("No valid SP 2016 License Key<br><b>", Site.Part(html, "Key3"));
            Assert.DoesNotContain("[Bob]", html);
        }

        [Fact]
        public void TraceAndDisablingAreSwitchedByQueryOptionAndTitle()
        {
            // Tracing is off by default, switched on by the option, and the /disabled title suffix
            // empties the part.
            string page = Shared.Page("Trace", Bob, Bob + "Options='trace=1'", Bob + "Title='Spotlight/disabled'");
            string html = Shared.Render(page);

            Assert.DoesNotContain("<li>SP Version=16", Site.Part(html, "Trace1"));
            Assert.Contains("<li>SP Version=16", Site.Part(html, "Trace2"));
            Assert.Equal("", Site.Part(html, "Trace3"));
            // The query turns tracing on, and AEdisabled empties the part, even though neither is
            // set on the part.
            Assert.Contains("<li>SP Version=16", Card(page, "Trace1", "aetrace=1"));
            Assert.Equal("", Card(page, "Trace1", "AEdisabled=1"));

            // the query's trace is for site collection administrators only
            Site viewer = new Site(farm => farm.Replace(" siteadmin=\"true\"", ""));
            Assert.DoesNotContain("<li>SP Version=16", viewer.Render(viewer.Page("Trace", Bob), "aetrace=1"));
        }

        [Fact]
        public void TheEditButtonShowsOnTheSignedInUsersOwnCard()
        {
            // Both parts get the edit button option. Only the card of the signed-in user, Alice,
            // may show it.
            string options = "Options='editbutton=Edit me|edittemplate=basic' Template='[{FirstName}]'";
            string html = Shared.Render(Shared.Page("Edit", "SpecificUser='contoso\\alice' " + options, "SpecificUser='contoso\\bob' " + options));

            Assert.Contains("url:'http://portal.test/_layouts/15/AEUPEditWebpart/AEUPEdit.aspx?template=basic'", Site.Part(html, "Edit1"));
            Assert.Contains(">Edit me</div>[Alice]", Site.Part(html, "Edit1"));
            Assert.DoesNotContain("AESpotlightEditButton", Site.Part(html, "Edit2"));
        }
    }
}
