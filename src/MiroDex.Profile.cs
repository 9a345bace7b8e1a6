/*
 * Picks one user profile and renders it as an HTML card by filling tokens in a body template. The
 * profile comes from one of three sources: a connected field value, an explicit semicolon list of
 * accounts, or the whole profile store. The whole store is filtered by excluded users, a group
 * filter and the mandatory-field rules, and can be shuffled and cached. The rotation period turns
 * the current date, or a random draw, into an index into the candidate list. The chosen profile's
 * properties then replace {Name}, {Name?} and [Name=label] tokens, and the result is wrapped in a
 * layout table. Every exit path sets HttpContext.Current back to saveContext.
 */
using System;
using System.Collections;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using Microsoft.Office.Server.UserProfiles;
using Microsoft.SharePoint;

namespace SolnoVik
{
    public partial class MiroDex
    {
        /** select the User Profile to be shown and render it */
        private void ProcessProfile(HttpContext saveContext, SPServiceContext context, HtmlTextWriter writer,
            bool trace, MiroDex.Periods period, string specificUser, string urlAccountName,
            string accountName, SPUser currentUser, string mandatoryFields, string body, string bgColor,
            int maxMultiValues, string cssStyle, string timeOfDay, string birthdayMessage, string photoPath,
            string thumbnailSize, int testUser, bool userPhotoProxy, int hireYears, string multiFormat,
            string editButton, int SPVersion, string siteCollectionURL, string editUrl,
            bool suppressDomain, bool usesADFind)
        {
            // One manager serves every profile lookup in this method: the chosen user, Manager and
            // Assistant names, and the candidate checks. Its Properties collection also drives the
            // token-replacement loop further down.
            UserProfileManager profileManager = new UserProfileManager(context);

            Microsoft.Office.Server.UserProfiles.UserProfile user = null;

            // The seed is the millisecond part of the current time, so it is always a value from 0
            // to 999. This generator is only drawn from when the period is always.
            Random rand;
            // 20130624: add instance-dependent random number generation
            rand = new Random(DateTime.Now.Millisecond);

            // Index of the chosen entry, either in users or in accountNames. Every selection rule
            // below writes it, and the mandatory-field loop advances it.
            int userNbr = 0;

            // The list is lowercased and split before any {accountname} or {uid} substitution, so
            // it keeps the raw entries. "A;B;C" gives three entries. An empty specificUser still
            // gives one empty entry, and specificUser must not be null here.
            String[] users = specificUser.ToLower().Split(';');

            // 20180109 birthday actions
            int nbrYears = 0;

            // The value of userCount picks the selection path further down. A value of 1 loads one
            // named profile, more than 1 picks from the explicit list, and 0 (nothing configured)
            // scans the whole profile store.
            int userCount = 0;
            // The proceed flag is cleared only when the substituted user name ends up empty. That
            // skips all selection and rendering but still reaches the final context restore.
            // displayEditButton is set only on the explicit-user path.
            bool proceed = true;
            bool displayEditButton = false;

            // 20130518 support connections to multiple Field providers
            if (!String.IsNullOrEmpty(this.myField))
            {
                // A value from a connected provider wins over every other setting. It is treated
                // as exactly one account, whatever the specificUser text held.
                if (trace)
                {
                    dmp += "<li>Active connection:" + myField;
                }

                // Only specificUser is overwritten here. The users array keeps the split of the
                // configured text.
                specificUser = myField;
                userCount = 1;

                // bypass other selection criteria
            }
            // 20130505 - support "specific/Centrally Managed User Profiles user"
            else if (!String.IsNullOrEmpty(specificUser))
            {
                if (trace)
                {
                    dmp += "<li>Showing specific profile of:" + specificUser;
                }

                // Each semicolon-separated entry counts as one candidate. "a;b" sends control to
                // the list-rotation path with userCount 2.
                userCount = users.Length;

                // The exact token {accountname} stands for the account passed in the URL. Without
                // one it falls back to {uid}, which becomes the signed-in identity below.
                if (specificUser == "{accountname}")
                {
                    userCount = 1;
                    if (!String.IsNullOrEmpty(urlAccountName))
                    {
                        specificUser = urlAccountName;
                    }
                    else
                    {
                        specificUser = "{uid}";
                    }
                }

                // 20130919 dynamic (query string) user substitution
                if (specificUser.Contains("{uid}"))
                {
                    // get current user - remove claims prefix
                    String currentAccount = saveContext.User.Identity.Name;

                    if (currentAccount.Contains("|"))
                    {
                        int p = currentAccount.IndexOf("|");
                        currentAccount = currentAccount.Substring(p + 1);
                    }

                    // Every {uid} occurrence is replaced, so the token may also sit inside a
                    // longer value.
                    specificUser = specificUser.Replace("{uid}", currentAccount);
                }

                if (trace)
                {
                    this.dmp += "=" + specificUser;
                }

                // An anonymous request whose identity name is empty turns "{uid}" into an empty
                // string. It lands here, writes the message and renders nothing.
                if (String.IsNullOrEmpty(specificUser))
                {
                    writer.Write("No user defined!");

                    proceed = false;
                }
                else if (!String.IsNullOrEmpty(editButton))
                {
                    // check whether to display 'edit' button
                    if (accountName == specificUser)
                    {
                        displayEditButton = true;
                    }
                }
            }

            // 20121021 move capturing profiles to additional section
            if (proceed)
            {
                // Single-profile path. The profile is loaded directly and then, for each mandatory
                // field, either accepted or the whole method returns without output.
                if (userCount == 1)
                {
                    // This lookup sits outside any try block, so a missing account throws straight
                    // out of the method.
                    user = profileManager.GetUserProfile(specificUser);

                    // 20180109 Birthday enhancements
                    if (!String.IsNullOrEmpty(mandatoryFields))
                    {
                        // check "mandatory fields"
                        String[] aFields = mandatoryFields.Split(';');

                        // Every listed field must pass. The first failing field ends the method
                        // early through the skip block at the bottom of this loop.
                        for (int f = 0; f < aFields.Length; f++)
                        {

                            if (trace)
                            {
                                dmp += "<br>- checking field " + aFields[f];
                            }

                            // look for optional '=daysinceevent'
                            string field = aFields[f].Trim();
                            string validationValue = "";
                            // Only the first operator found splits the entry, checked in the order
                            // =, >, <. The part after it only matters if it is non-empty. For
                            // example, "SPS-HireDate=1" turns on the hire-date check, while a bare
                            // "Department" only requires a value.
                            if (field.Contains("="))
                            {
                                int p = field.IndexOf("=");
                                validationValue = field.Substring(p + 1);
                                field = field.Substring(0, p);
                            }
                            else if (field.Contains(">"))
                            {
                                int p = field.IndexOf(">");
                                validationValue = field.Substring(p + 1);
                                field = field.Substring(0, p);
                            }
                            else if (field.Contains("<"))
                            {
                                int p = field.IndexOf("<");
                                validationValue = field.Substring(p + 1);
                                field = field.Substring(0, p);
                            }

                            String fieldValue = "";

                            bool skipUser = false;
                            // Reading a property name the profile does not define can throw. That
                            // is caught below and treated like an empty value, which also skips
                            // the user.
                            try
                            {
                                // 20130804 fix isEmpty issue - user["SPS-ResponsibilitiesOverwrite"].Value is null (case sensitive??)
                                skipUser = user[field].Value == null;
                                if (!skipUser)
                                {
                                    fieldValue = user[field].Value.ToString();

                                    if (trace)
                                    {
                                        dmp += "<br>- Mandatory Field value=" + fieldValue;
                                    }
                                }
                            }
                            catch (Exception e1)
                            {
                                if (trace)
                                {
                                    dmp += "<li>Mandatory Field Error:" + e1.Message;
                                }

                                // Any read error, such as an unknown field name, counts as a
                                // missing value. The user is skipped rather than the failure being
                                // reported.
                                skipUser = true;
                            }

                            if (!skipUser)
                            {
                                // 20180115 special actions
                                if (!String.IsNullOrEmpty(validationValue) || period == Periods.Birthday)
                                {
                                    // Checked case-insensitively here. The stored value must
                                    // convert to a DateTime, and only day and month are compared
                                    // with today.
                                    if (field.ToLower() == "sps-birthday")
                                    {
                                        // only validate for birthday
                                        System.DateTime dt = (System.DateTime)Convert.ChangeType(
                                            user["SPS-Birthday"].Value, typeof(System.DateTime));
                                        if (dt.Day == DateTime.Today.Day && dt.Month == DateTime.Today.Month)
                                        {

                                        }
                                        else
                                        {
                                            // 20180302 - skip only on birthday filter
                                            skipUser = true;
                                        }

                                        // In the Birthday period the outcome goes into dmp even
                                        // when tracing is off. On a non-birthday the Hidden
                                        // property is set before the method returns.
                                        if (period == Periods.Birthday)
                                        {
                                            this.dmp += "<br>- Birthday=" + !skipUser;

                                            if (skipUser)
                                            {
                                                this.Hidden = true;
                                            }
                                        }
                                    }
                                    else if (field.ToLower() == "sps-hiredate")
                                    {
                                        System.DateTime dt = (System.DateTime)Convert.ChangeType(
                                            user["SPS-HireDate"].Value, typeof(System.DateTime));

                                        // A positive hireYears demands the exact anniversary. For
                                        // example, hireYears 5 only matches a hire date with
                                        // today's day and month in the year five years ago. Zero
                                        // or less matches any year on today's day and month.
                                        if (hireYears > 0)
                                        {
                                            if (DateTime.Today.Day == dt.Day &&
                                                DateTime.Today.Month == dt.Month &&
                                                dt.Year == DateTime.Today.Year - hireYears)
                                            {

                                            }
                                            else
                                            {
                                                skipUser = true;
                                            }
                                        }
                                        else
                                        {
                                            if (DateTime.Today.Day == dt.Day && DateTime.Today.Month == dt.Month)
                                            {

                                            }
                                            else
                                            {
                                                skipUser = true;
                                            }
                                        }

                                        if (!skipUser)
                                        {
                                            // determine number of years since given date
                                            TimeSpan diff = DateTime.Today.Subtract(dt);
                                            // Whole years come from days divided by 365.25 and
                                            // rounded. For example, 1826 days gives about 4.999,
                                            // which rounds to 5. The result feeds the {yearshired}
                                            // token, and only this single-user path sets it.
                                            double days = diff.TotalDays / (365.25);
                                            nbrYears = (int)Math.Round(days, 0);
                                        }
                                    }
                                }
                            }

                            // A skipped single user ends the method here. The collected trace is
                            // written only when tracing is on, and nothing else is rendered.
                            if (skipUser)
                            {
                                if (trace)
                                {
                                    this.dmp += "<br>..skipping user";

                                    writer.Write(
                                        "<ul style='font:8pt Consolas;color:black;background-color:#ffffcc;padding-left:1.5em'>" +
                                        this.dmp + "</ul>");
                                }

                                // 20130916 - restore HTTP Context again
                                HttpContext.Current = saveContext;

                                return;
                            }
                        }
                    }
                }
                else if (userCount > 1)
                {
                    // 20121004 option: choose the user depending on vavious time intervals
                    if (period == MiroDex.Periods.always)
                    {
                        // Next returns a value from 0 to userCount - 1, so every listed entry is
                        // reachable.
                        userNbr = rand.Next(userCount);
                    }
                    else if (period == MiroDex.Periods.every_Day)
                    {
                        DateTime startOfTime = new DateTime(1800, 1, 1);
                        TimeSpan tsDiff = DateTime.Today.Subtract(startOfTime);
                        // The day count since 1800-01-01 modulo the list length changes by one
                        // each day. For example, 80000 days with 6 entries gives index 2, and the
                        // next day gives 3.
                        userNbr = (int)tsDiff.TotalDays % userCount;
                    }
                    else if (period == MiroDex.Periods.every_Week)
                    {
                        DateTime startOfTime = new DateTime(1800, 1, 5);        // should be Monday!!
                        TimeSpan tsDiff = DateTime.Today.Subtract(startOfTime);
                        // The cast applies to TotalDays before the integer division, so 69 days
                        // gives 9 weeks. The index then stays the same for seven days in a row.
                        int weeks = (int)tsDiff.TotalDays / 7;
                        userNbr = weeks % userCount;
                    }

                    if (trace)
                    {
                        this.dmp += "<li>Random selected " + userNbr + " from " + userCount;
                    }

                    // The entry comes from the lowercased list, and no mandatory-field check runs
                    // on this path. Any other period value leaves userNbr at 0, so the first
                    // listed account is shown.
                    user = profileManager.GetUserProfile(users[userNbr]);
                }
                else
                {
                    // cache check
                    ArrayList accountNames = null;

                    UserProfileManager allProfiles = null;

                    try
                    {
                        // The cache key includes the control's ID, so each instance on a page
                        // keeps its own candidate list.
                        string cacheName = "AEUSprofiles" + this.ID;

                        // save context because cache is not propagated
                        if (this._CacheDuration == 0 || saveContext.Cache[cacheName] == null)
                        {
                            // users to be excluded
                            string[] excludedAcounts = this._ExcludedUsers.ToLower().Split(';');

                            // This scans every profile in the store. It only runs when there is no
                            // cached list or caching is off (_CacheDuration 0).
                            allProfiles = new UserProfileManager(context);
                            // The store count only sizes the list up front. The list ends up
                            // holding only the names that pass the filters.
                            accountNames = new ArrayList((int)allProfiles.Count);

                            bool excluded = false;

                            foreach (UserProfile p in allProfiles)
                            {
                                // get user account
                                string f = p["AccountName"].ToString().ToLower();
                                if (trace)
                                {
                                    dmp += "<li>user=" + f;
                                }

                                // 20130516 - don't select excluded users
                                for (int x = 0; x < excludedAcounts.Length; x++)
                                {
                                    // Split always yields at least one entry. That means excluded
                                    // is recomputed for every profile and never carries over from
                                    // the previous one. An exact lowercase match breaks out with
                                    // true.
                                    excluded = excludedAcounts[x] == f;
                                    if (excluded)
                                    {
                                        break;
                                    }
                                }

                                // is it in a user group filter - if so, doesn't matter if selected for display
                                if (!String.IsNullOrEmpty(_GroupFilter))
                                {
                                    if (suppressDomain && usesADFind)
                                    {
                                        // "domain\username" - chose "username" only if suppressDomain is on
                                        int p1 = f.IndexOf(@"\");
                                        if (p1 > 0)
                                        {
                                            f = f.Substring(p1 + 1);
                                        }
                                    }

                                    // When a group filter is set, a profile whose name is not in
                                    // GroupMemberNames is dropped, even if it was not otherwise
                                    // excluded.
                                    if (!GroupMemberNames.Contains(f))
                                    {
                                        if (trace)
                                        {
                                            this.dmp += "<br>..skipping";
                                        }
                                        excluded = true;
                                    }
                                }

                                if (!excluded)
                                {
                                    // 20130516 - check whether in String search list
                                    bool stringMatch = true;
                                    // This branch is only reached with userCount at 0, so the loop
                                    // makes no passes and stringMatch keeps its initial true.
                                    // Every account that survives the exclusion and group checks
                                    // is therefore kept.
                                    for (int s = 0; s < userCount; s++)
                                    {
                                        stringMatch = users[s] == f;
                                        if (stringMatch)
                                        {
                                            break;
                                        }
                                    }

                                    if (trace)
                                    {
                                        this.dmp += "/" + excluded + "/" + stringMatch;
                                    }

                                    // only add those not excluded and to be included from search list
                                    if (!excluded)
                                    {
                                        if (stringMatch)
                                        {
                                            accountNames.Add(f);
                                        }
                                    }
                                }
                            }

                            // This throw is caught by the handler below, which restores the
                            // context if needed and rethrows to the caller.
                            if (accountNames.Count == 0)
                            {
                                throw new System.Exception("No active User Profiles found");
                            }

                            // 20130602 - move shuffle here
                            bool shuffle = this._ForceDistinct ||
                                (period == Periods.every_Day && !String.IsNullOrEmpty(mandatoryFields));

                            // The list is shuffled when distinct selection is forced, or when
                            // daily rotation is combined with mandatory fields. Because the
                            // shuffled list is what gets cached, the order stays fixed for the
                            // whole cache lifetime.
                            if (shuffle)
                            {
                                if (trace)
                                {
                                    dmp += "<li>shuffling UP's";
                                }

                                // shuffle entries
                                Random r = new Random();
                                // Next(g) returns 0 to g - 1, so each position swaps with a
                                // strictly earlier one. For example, with three names the pass
                                // swaps index 2 with 0 or 1, then index 1 with 0.
                                for (int g = accountNames.Count - 1; g > 0; g--)
                                {
                                    int n = r.Next(g);
                                    object temp = accountNames[g];
                                    accountNames[g] = accountNames[n];
                                    accountNames[n] = temp;
                                }
                            }

                            // 20120718: optimize scope of function
                            // store in Cache
                            if (this._CacheDuration > 0)
                            {
                                // Absolute expiry after _CacheDuration minutes. TimeSpan.Zero
                                // equals Cache.NoSlidingExpiration, so reads do not extend the
                                // lifetime.
                                saveContext.Cache.Insert(
                                    cacheName,
                                    accountNames,
                                    null,
                                    DateTime.Now.AddMinutes(this._CacheDuration),
                                    TimeSpan.Zero);

                                if (trace)
                                {
                                    this.dmp += "<li>UP added to cache using " + cacheName;
                                }
                            }
                        }
                        else
                        {
                            // reduce overhead to fetch from cache
                            if (trace)
                            {
                                dmp += "<li>fetching UP from cache  using " + cacheName;
                            }

                            // The cached list instance is reused as stored. Later reads see the
                            // same order that was written when the cache was filled.
                            accountNames = (ArrayList)saveContext.Cache[cacheName];

                            if (trace)
                            {
                                dmp += "<li>UP fetched from cache:" + accountNames.Count;
                            }
                        }

                        // 20180115 unique selection - skip the number of previous instances
                        if (this._ForceDistinct)
                        {
                            // 20130602 - force unique/shuffled processing of user profiles
                            DateTime startOfTime = new DateTime(1800, 1, 1);
                            TimeSpan tsDiff = DateTime.Today.Subtract(startOfTime);

                            // issue: if the same number appears more than once on a specific day, switch the increment from 1 to 2
                            int increment = 1;
                            // The text after ";skip=" to the end of _ExcludedUsers is parsed as an
                            // integer. For example, "a;b;skip=2" gives 2. Trailing text that is
                            // not a number throws, and the handler below rethrows it.
                            if (this._ExcludedUsers.Contains(";skip="))
                            {
                                int p = this._ExcludedUsers.IndexOf(";skip=");

                                string skip = this._ExcludedUsers.Substring(p + 6);

                                increment = int.Parse(skip);
                            }

                            // For example, 80000 days, UserSpotlightInstanceCounter 2, increment 1
                            // and 7 names gives 80002 % 7 = 6. The counter term offsets each
                            // instance, so instances with different counter values show different
                            // names on the same day.
                            userNbr = ((int)tsDiff.TotalDays + UserSpotlightInstanceCounter * increment) % accountNames.Count;

                            if (trace)
                            {
                                this.dmp += "<li>selecting:" + userNbr + "/" + tsDiff.TotalDays + "/" +
                                    UserSpotlightInstanceCounter + "/" + increment + "/" + accountNames.Count;
                            }
                        }
                        else if (period == MiroDex.Periods.always)
                        {
                            // A random draw over the filtered list, redone on every render.
                            userNbr = rand.Next(accountNames.Count);
                        }
                        else if (period == MiroDex.Periods.every_Day)
                        {
                            DateTime startOfTime = new DateTime(1800, 1, 1);
                            TimeSpan tsDiff = DateTime.Today.Subtract(startOfTime);
                            // Same day-based rotation as the list path, but over the filtered and
                            // possibly shuffled list. The mandatory-field loop below may still
                            // move it forward.
                            userNbr = (int)tsDiff.TotalDays % accountNames.Count;

                            if (trace)
                            {
                                this.dmp += "<li>selecting:" + userNbr + "/" + tsDiff.TotalDays + "/" + accountNames.Count;
                            }

                            // 20130719 - test switch
                            if (testUser >= 0)
                            {
                                // A test value replaces the computed index only for daily
                                // rotation. It is used as given, as a position in accountNames.
                                userNbr = testUser;
                            }
                        }
                        else if (period == MiroDex.Periods.every_Week)
                        {
                            DateTime startOfTime = new DateTime(1800, 1, 5);
                            TimeSpan tsDiff = DateTime.Today.Subtract(startOfTime);
                            // Weekly rotation from 1800-01-05. The index changes each time the day
                            // count crosses a multiple of seven.
                            int weeks = (int)tsDiff.TotalDays / 7;
                            userNbr = weeks % accountNames.Count;
                        }
                    }
                    catch (Exception)
                    {
                        // 20130916 - fix "cannot access a disposed object.." error
                        if (HttpContext.Current == null && saveContext != null)
                        {
                            HttpContext.Current = saveContext;
                        }

                        throw;
                    }

                    // skip user selection?
                    if (this._ExcludedUsers.EndsWith("/1"))
                    {
                        // A trailing "/1" in the excluded-users text stops once the index is
                        // chosen. No profile is loaded and nothing is rendered.
                        HttpContext.Current = saveContext;
                        return;
                    }

                    // 20130603 select another user if a mandatory property isn't set
                    String[] aFields = mandatoryFields.Split(';');

                    // mandatoryFields must not be null at this point because it is split
                    // unconditionally. An empty string gives one empty entry, which the
                    // IsNullOrEmpty guard below never reaches.
                    bool skipUser = false;
                    int nbrSkipUsers = 0;
                    // Candidates are tried from userNbr onward, wrapping at the end of the list.
                    // The loop allows accountNames.Count + 1 attempts. For example, with 3 names
                    // it checks 4 times, so the first candidate is checked twice before giving up.
                    do
                    {
                        if (trace)
                        {
                            this.dmp += ("<li>checking user " + userNbr + "=" + accountNames[userNbr]);
                        }

                        skipUser = false;
                        nbrSkipUsers++;

                        // Each attempt reloads a full profile for the current index. The last one
                        // loaded is the profile that is rendered.
                        user = profileManager.GetUserProfile(accountNames[userNbr].ToString());
                        if (trace)
                        {
                            this.dmp += "..";
                        }

                        if (!String.IsNullOrEmpty(mandatoryFields))
                        {
                            // check "mandatory fields"
                            for (int f = 0; f < aFields.Length; f++)
                            {

                                if (trace)
                                {
                                    dmp += "<br>- checking field " + aFields[f];
                                }

                                // 20130802 check if ! at beginning of string
                                string field = aFields[f].Trim();
                                // A leading "!" changes the emptiness test. The user is skipped
                                // when the value, with tags, &nbsp;, spaces and newlines removed,
                                // is empty. So "!AboutMe" requires visible text.
                                bool shouldBeEmpty = field.StartsWith("!");
                                if (shouldBeEmpty)
                                {
                                    field = field.Substring(1);
                                }

                                // 20130911 check whether '@' present to incidate a date-related field
                                bool dateField = field.StartsWith("@");
                                // A leading "@" marks a custom date field. The text after its
                                // operator is read as a day offset rather than a value to match.
                                if (dateField)
                                {
                                    field = field.Substring(1);
                                }

                                // look for optional '=daysinceevent'
                                string validationValue = "";
                                string conditional = "=";
                                // The order matters: "<>" is tested before ">" and "<", and "!~"
                                // before "~". An entry with "=" anywhere always splits at the
                                // first "=".
                                if (field.Contains("="))
                                {
                                    int p = field.IndexOf("=");
                                    validationValue = field.Substring(p + 1);
                                    field = field.Substring(0, p);
                                    conditional = "=";
                                }
                                else if (field.Contains("<>"))
                                {
                                    int p = field.IndexOf("<>");
                                    validationValue = field.Substring(p + 2);
                                    field = field.Substring(0, p);
                                    conditional = "<>";
                                }
                                else if (field.Contains(">"))
                                {
                                    int p = field.IndexOf(">");
                                    validationValue = field.Substring(p + 1);
                                    field = field.Substring(0, p);
                                    conditional = ">";
                                }
                                else if (field.Contains("<"))
                                {
                                    int p = field.IndexOf("<");
                                    validationValue = field.Substring(p + 1);
                                    field = field.Substring(0, p);
                                    conditional = "<";
                                }
                                else if (field.Contains("!~"))
                                {
                                    int p = field.IndexOf("!~");
                                    validationValue = field.Substring(p + 2);
                                    field = field.Substring(0, p);
                                    conditional = "!~";
                                }
                                else if (field.Contains("~"))
                                {
                                    int p = field.IndexOf("~");
                                    validationValue = field.Substring(p + 1);
                                    field = field.Substring(0, p);
                                    conditional = "~";
                                }

                                String fieldValue = "";

                                skipUser = false;
                                try
                                {
                                    // 20130804 fix isEmpty issue - user["SPS-ResponsibilitiesOverwrite"].Value is null (case sensitive??)
                                    skipUser = user[field].Value == null;
                                    if (!skipUser)
                                    {
                                        fieldValue = user[field].Value.ToString();
                                        if (trace)
                                        {
                                            dmp += "<br>- Mandatory Field value=" + fieldValue;
                                        }

                                        // 20130918 skip empty html content
                                        if (fieldValue == "<div></div>")
                                        {
                                            // An editor-produced empty div counts as no value.
                                            skipUser = true;
                                        }

                                        // 20190109 - scrub empty inner HTML tags
                                        else if (shouldBeEmpty)
                                        {
                                            // 20190109 - scrub " " and other spacers/line feeds
                                            // 20200817 - scrub "&nbsp;" field
                                            String scrubbed = Regex.Replace(fieldValue, "<[^>]*>|&nbsp;|\x20|\n", String.Empty);
                                            // For example, "<p>&nbsp;</p>\n" scrubs to an empty
                                            // string, so a "!" field holding only that is treated
                                            // as unset.
                                            skipUser = scrubbed.Length == 0;
                                        }
                                    }
                                }
                                catch (Exception e1)
                                {
                                    if (trace)
                                    {
                                        dmp += "<li>Mandatory Field Error:" + e1.Message;
                                    }

                                    skipUser = true;
                                }

                                // The comparison rules only run when the entry had an operator
                                // with text after it. A bare field name needs nothing beyond a
                                // non-null value.
                                if (!skipUser && !String.IsNullOrEmpty(validationValue))
                                {
                                    // 20130911 special actions
                                    if (field == "SPS-Birthday")
                                    {
                                        // only validate for birthday
                                        System.DateTime dt = (System.DateTime)Convert.ChangeType(
                                            user["SPS-Birthday"].Value, typeof(System.DateTime));
                                        // Unlike the single-user path, this match is
                                        // case-sensitive. Only "SPS-Birthday" exactly gets the
                                        // day-and-month test, and the text after the operator is
                                        // ignored.
                                        if (dt.Day == DateTime.Today.Day && dt.Month == DateTime.Today.Month)
                                        {

                                        }
                                        else
                                        {
                                            skipUser = true;
                                        }
                                    }
                                    else if (field.ToLower() == "sps-hiredate")
                                    {
                                        System.DateTime dt = (System.DateTime)Convert.ChangeType(
                                            user["SPS-HireDate"].Value, typeof(System.DateTime));

                                        string n = validationValue;
                                        if (trace)
                                        {
                                            dmp += "<br>- HireDate NbrDays=" + n;
                                        }

                                        // The field date must fall on or after today plus the
                                        // offset, at whole-day granularity. For example, with
                                        // "-30" a hire 20 days ago gives +10 days and is kept,
                                        // while one 40 days ago gives -10 and is skipped. A
                                        // non-numeric or out-of-range offset throws, and nothing
                                        // in this method catches it.
                                        short days = short.Parse(n);
                                        DateTime d = DateTime.Today.AddDays(days);
                                        TimeSpan ts = dt - d;

                                        if (trace)
                                        {
                                            dmp += "| timespan=" + ts.Days;
                                        }

                                        // 20130918 only show "valid" hires
                                        skipUser = ts.Days < 0;
                                    }
                                    else if (dateField)
                                    {
                                        // 20130911 support for other (custom) date fields
                                        System.DateTime dt = (System.DateTime)Convert.ChangeType(
                                            fieldValue, typeof(System.DateTime));

                                        string n = validationValue;
                                        if (trace)
                                        {
                                            dmp += "<br>- Custom Date NbrDays=" + n;
                                        }

                                        // The same window rule as the hire date, applied to the
                                        // property's string value. That string must convert to a
                                        // DateTime.
                                        short days = short.Parse(n);
                                        DateTime d = DateTime.Today.AddDays(days);
                                        TimeSpan ts = dt - d;

                                        if (trace)
                                        {
                                            dmp += "| timespan=" + ts.Days;
                                        }

                                        skipUser = ts.Days < 0;
                                    }
                                    else
                                    {
                                        // 20130904 multiple values via " OR "
                                        validationValue = validationValue.Replace(" OR ", "|");
                                        // general property test
                                        skipUser = true;
                                        // Alternatives may be written with " OR " or "|". For
                                        // example, "Department=Sales OR Marketing" passes when the
                                        // value equals either word after trimming.
                                        string[] validationValues = validationValue.Split('|');

                                        // The user starts as skipped and is kept as soon as one
                                        // alternative passes. Any conditional other than "<>", "~"
                                        // and "!~", including "=", ">" and "<", uses the
                                        // exact-equality test.
                                        for (int m = 0; m < validationValues.Length; m++)
                                        {
                                            if (trace)
                                            {
                                                dmp += "<li>'" + validationValues[m].Trim() + "'";
                                                dmp += "<li>'" + fieldValue + "'";
                                            }

                                            // 20130918 new - check for inequality
                                            if (conditional == "<>")
                                            {
                                                // With several alternatives, "<>" keeps the user if
                                                // the value differs from any one of them. For
                                                // example, with "<>A OR B" the value A still passes
                                                // because it differs from B.
                                                if (fieldValue != validationValues[m].Trim())
                                                {
                                                    skipUser = false;
                                                    break;
                                                }
                                            }
                                            else if (conditional == "~")
                                            {
                                                if (fieldValue.Contains(validationValues[m].Trim()))
                                                {
                                                    skipUser = false;
                                                    break;
                                                }
                                            }
                                            else if (conditional == "!~")
                                            {
                                                if (!fieldValue.Contains(validationValues[m].Trim()))
                                                {
                                                    skipUser = false;
                                                    break;
                                                }
                                            }
                                            else if (fieldValue == validationValues[m].Trim())
                                            {
                                                skipUser = false;
                                                break;
                                            }
                                        }
                                    }
                                }

                                if (skipUser)
                                {
                                    if (trace)
                                    {
                                        this.dmp += "<br>..skipping user";
                                    }

                                    // A failing field moves to the next candidate, wrapping to
                                    // index 0 at the end of the list.
                                    userNbr++;

                                    if (userNbr >= accountNames.Count)
                                    {
                                        userNbr = 0;
                                    }

                                    // The first failing field ends the field checks for this
                                    // candidate. A user is only accepted when every field passes.
                                    break;
                                }
                            }
                        }
                    } while (skipUser && nbrSkipUsers <= accountNames.Count);

                    if (skipUser)
                    {
                        // Every candidate failed within the attempt limit. This throw is not
                        // caught inside this method.
                        throw new System.Exception("No User Profiles meet the mandatory properties");
                    }
                }

                // process UP
                try
                {
                    // 20180127: hard stop - bail out - speed bonus
                    if (this._ExcludedUsers.EndsWith("/3"))
                    {
                        // A trailing "/3" ends processing after the profile is chosen, writing
                        // only a short marker.
                        writer.Write("..bye bye");
                        HttpContext.Current = saveContext;
                        return;
                    }

                    string photo = "";
                    string email = "";
                    string phone = "";

                    // 20130904 - version alt. MySite Url
                    string searchCenterUrl = System.Configuration.ConfigurationSettings.AppSettings["AE_SearchCenterURL"];
                    // The search results page comes from the AE_SearchCenterURL app setting, with
                    // a fixed relative default. It is the target of every {Name?} link.
                    if (String.IsNullOrEmpty(searchCenterUrl))
                    {
                        searchCenterUrl = "/SearchCenter/Pages/PeopleResults.aspx";
                    }

                    string PersonalSpace = "";

                    // MaxValue marks "no birthday loaded". The {birthday} token is only filled
                    // when SPS-Birthday had a value.
                    DateTime birthDt = DateTime.MaxValue;

                    // 20180115 Validation
                    bool useMySite = false;
                    string full = "";

                    // The /mysite variant renders like {PictureURL}. It only adds a wrap of the
                    // photo in a link to PersonalSpace near the end.
                    if (body.Contains("{PictureURL/mysite}"))
                    {
                        useMySite = true;
                        body = body.Replace("{PictureURL/mysite}", "{PictureURL}");
                    }

                    // Every defined property is visited, even ones the user has left empty. An
                    // unset property therefore still has its {Name}, {Name?} and [Name=label]
                    // tokens replaced, with empty text.
                    foreach (Microsoft.Office.Server.UserProfiles.Property p in profileManager.Properties)
                    {
                        string field = "";
                        string fieldLink = "";
                        string photoStyle = "";

                        // For example, an _ImageSize of 80 with the Wrap layout gives
                        // style='float:left;margin-right:7px;width:80px'. The style is applied to
                        // the photo tag.
                        if (!String.IsNullOrEmpty(this._ImageSize))
                        {
                            photoStyle = "width:" + this._ImageSize + "px";
                        }

                        // 20170920 new image layout "Wrap"
                        if (this._Layout == Layouts.Wrap)
                        {
                            photoStyle = "float:left;margin-right:7px;" + photoStyle;
                        }

                        if (!String.IsNullOrEmpty(photoStyle))
                        {
                            photoStyle = "style='" + photoStyle + "'";
                        }

                        // field and fieldLink stay empty for unset values, which is what lets the
                        // shared replacement at the end of the loop clear their tokens.
                        if (user[p.Name].Value != null)
                        {
                            // load field contents as text for the page (About Me: the text of its HTML)
                            field = HttpUtility.HtmlEncode(user[p.Name].Value.ToString());
                            if (p.Name == "AboutMe")
                            {
                                // For AboutMe, HTML tags are stripped and entities decoded before
                                // re-encoding, so the rich text appears as plain encoded text.
                                field = HttpUtility.HtmlEncode(HttpUtility.HtmlDecode(Regex.Replace(user[p.Name].Value.ToString(), "<[^>]*>", String.Empty)));
                            }

                            if (trace)
                            {
                                dmp += "<li>" + p.Name + "=" + field +
                                    ";" + p.Type + ";" + p.ChoiceType;
                            }

                            // 20180416 handle options for multivalued fields
                            String colName = p.Name;
                            // The "SPS-" prefix is dropped for search links. For example,
                            // "SPS-Skills" gives a query of k=Skills:"value".
                            if (colName.StartsWith("SPS-"))
                            {
                                colName = colName.Substring(4);
                            }

                            UserProfileValueCollection vc = user[p.Name];
                            if (p.IsMultivalued)
                            {
                                if (trace)
                                {
                                    this.dmp += "|multivalued";
                                }

                                field = "";
                                fieldLink = "";

                                int j = 0;
                                // The display text joins values with ", " unless multiFormat is
                                // set. In that case each value is its own styled span with no
                                // separator. Links are always comma-separated.
                                foreach (object o in vc)
                                {
                                    // 20170920 add format styling
                                    if (!String.IsNullOrEmpty(multiFormat))
                                    {
                                        field = field + "<span class=AESpotlightTag style='" +
                                                multiFormat + "'>" + HttpUtility.HtmlEncode(o) + "</span>";
                                    }
                                    else
                                    {
                                        if (field.Length > 0)
                                        {
                                            // 20160429 switch to comma
                                            field += ", ";
                                        }
                                        field += HttpUtility.HtmlEncode(o);
                                    }

                                    if (fieldLink.Length > 0)
                                    {
                                        // 20160429 swithc to comma
                                        fieldLink += ", ";
                                    }
                                    // Spaces in the encoded value become %20 inside the quoted
                                    // search term.
                                    fieldLink += "<a href='" + searchCenterUrl + "?k=" + colName + @":""" +
                                         HttpUtility.HtmlEncode(o).Replace(" ", "%20") + @"""'>" + HttpUtility.HtmlEncode(o) + "</a>";

                                    j++;
                                    // The count is checked after a value is added, so at least one
                                    // value is always shown. For example, with maxMultiValues 3
                                    // and five values, three are kept.
                                    if (j >= maxMultiValues)
                                    {
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                // 20170918 single value
                                fieldLink = "<a href='" + searchCenterUrl + "?k=" + colName + @":""" +
                                    field.Replace(" ", "%20") + @"""'>" + field + "</a>";
                            }

                            if (p.Name == "PictureURL")
                            {
                                if (body.Contains("{PictureURL}"))
                                {
                                    // 20130314 MySite testing enabled for no-FBA LDAP
                                    if (SPVersion >= 15 && userPhotoProxy)
                                    {
                                        // With the version 15 proxy, the photo comes from
                                        // userphoto.aspx by account name at size L, and no stored
                                        // URL is used.
                                        full = siteCollectionURL + "/_layouts/15/userphoto.aspx?accountname="
                                            + user["AccountName"].ToString() + "&size=L";
                                    }
                                    else
                                    {
                                        // 20121026 - also insert modified picture
                                        string name = field;
                                        string dir = "";
                                        // The last slash splits the encoded URL. name keeps its
                                        // leading slash. A slash at position 0, or none at all,
                                        // leaves dir empty and name the whole value.
                                        int p1 = field.LastIndexOf("/");
                                        if (p1 > 0)
                                        {
                                            dir = field.Substring(0, p1);
                                            name = field.Substring(p1);
                                        }

                                        // set extract type
                                        full = field;
                                        // For example, ".../User%20Photos/_w/abc.jpg" becomes dir
                                        // ".../User%20Photos" and name "/abc_jpg", giving
                                        // ".../User%20Photos/_t/abc_jpg.jpg". A name already
                                        // ending in "_jpg.jpg" would yield "_jpg_jpg.jpg", which
                                        // the next replace reduces back to "_jpg.jpg".
                                        if (this._UseThumbnails)
                                        {
                                            dir = dir.Replace("/_w", "");

                                            // trick to produce a proper hyphenated thumbnail name
                                            int p2 = name.LastIndexOf(".");
                                            if (p2 > 0)
                                            {
                                                name = name.Remove(p2, 1);
                                                name = name.Insert(p2, "_");
                                            }

                                            full = dir + "/_t" + name + ".jpg";
                                            // 20170911 additional (_jpg) issue
                                            full = full.Replace("_jpg_jpg", "_jpg");
                                        }
                                        else if (!String.IsNullOrEmpty(thumbnailSize))
                                        {
                                            // 20130313 change thumbnail size
                                            full = full.Replace("_MThumb", "_LThumb");
                                        }

                                        // 20130314 - avatar not urlencoded
                                        full = full.Replace("'", "%27");
                                        if (trace)
                                        {
                                            dmp += "<li>PictureURL=" + full;
                                        }

                                        // 20130909 Optional photo path switch
                                        if (!String.IsNullOrEmpty(photoPath))
                                        {
                                            // Everything before "/User%20Photos/" is replaced by
                                            // photoPath. Apostrophes were turned into %27 just
                                            // before, because the URL goes into a single-quoted
                                            // src attribute.
                                            int p3 = full.IndexOf("/User%20Photos/");
                                            if (p3 >= 0)
                                            {
                                                full = photoPath + full.Substring(p3);

                                                if (trace)
                                                {
                                                    dmp += "<li>Modified PictureURL=" + full;
                                                }
                                            }
                                        }
                                    }

                                    // The photo is built only when the body has a {PictureURL}
                                    // token. It is placed in the picture cell rather than in the
                                    // body.
                                    photo = "<img class=AESpotlightPhoto border=0 src='" +
                                        full + "' " + photoStyle + ">";
                                }
                                // Clearing field makes {PictureURL} itself render as empty text,
                                // since the image lives in the picture cell.
                                field = "";
                            }
                            else if (p.Name == "AboutMe" && body.Contains("{AboutMe:"))
                            {
                                // For "{AboutMe:25}", n is "25" (9 is the length of "{AboutMe:").
                                // The body token is then rewritten to {AboutMe} so the shared
                                // replacement fills it.
                                int p2 = body.IndexOf("{AboutMe:");
                                int p4 = body.IndexOf("}", p2 + 1);

                                string n = body.Substring(p2 + 9, p4 - p2 - 9);

                                if (trace)
                                {
                                    this.dmp += "<li>More=" + n;
                                }

                                // drop the word count from the token
                                body = body.Replace(":" + n + "}", "}");

                                // 20130717 truncate to X words?
                                int words = 10;
                                // Without a parsable count, ten words are kept.
                                if (!int.TryParse(n, out words))
                                {
                                    words = 10;
                                }

                                // 20130308 - lame truncation code
                                String[] fields = field.Split(' ');
                                // Words are counted by splitting on single spaces, so double
                                // spaces add empty entries. For example, 15 words with a limit of
                                // 10 keep the first ten and append ".. &nbsp;".
                                if (fields.Length > words)
                                {
                                    if (trace)
                                    {
                                        dmp += "<li>truncating..";
                                    }

                                    field = "";
                                    for (int z = 0; z < words; z++)
                                    {
                                        field += fields[z];
                                        if (z < words - 1)
                                        {
                                            field += " ";
                                        }
                                    }
                                    field += ".. &nbsp;";
                                }
                            }
                            else if (p.Name == "AboutMe" && body.Contains("{AboutMe}["))
                            {
                                // For "{AboutMe}[20;read on]", n is "20;read on". The bracketed
                                // part is removed so only {AboutMe} remains for the shared
                                // replacement. The offset 10 is the length of "{AboutMe}[".
                                int q1 = body.IndexOf("{AboutMe}[");
                                int p4 = body.IndexOf("]", q1 + 1);

                                string n = body.Substring(q1 + 10, p4 - q1 - 10);

                                if (trace)
                                {
                                    this.dmp += "<li>More=" + n;
                                }

                                // drop the qualifier from the token
                                body = body.Replace("[" + n + "]", "");

                                // 20130717 truncate to X words?
                                int words = 10;
                                string more = "..more";

                                // The word count comes before ";" and the link text after it.
                                // Without a ";" at a position above 0, the link text stays
                                // "..more".
                                q1 = n.IndexOf(";");
                                if (q1 > 0)
                                {
                                    // word count and link text
                                    more = n.Substring(q1 + 1);
                                    n = n.Substring(0, q1);
                                }

                                if (!int.TryParse(n, out words))
                                {
                                    words = 10;
                                }

                                if (trace)
                                {
                                    dmp += "|" + words + "|" + more;
                                }

                                // 20130308 - lame truncation code
                                String[] fields = field.Split(' ');
                                if (fields.Length > words)
                                {
                                    if (trace)
                                    {
                                        dmp += "<li>truncating..";
                                    }

                                    field = "";
                                    for (int z = 0; z < words; z++)
                                    {
                                        field += fields[z];

                                        if (z < words - 1)
                                        {
                                            field += " ";
                                        }
                                    }
                                    field += ".. &nbsp;";

                                    // 20130308 add link to MySite
                                    if (user["PersonalSpace"].Value != null)
                                    {
                                        // The MySite link is added only when the text was actually
                                        // shortened and PersonalSpace has a value.
                                        field += ("<a href='" + HttpUtility.HtmlEncode(user["PersonalSpace"].Value.ToString()) +
                                            "'>" + more + "</a>");
                                    }
                                }
                            }
                            else if (p.Name == "PersonalSpace")
                            {
                                // 20190113 add "full web part width area" option for sub-folder Site Collections
                                if (!String.IsNullOrEmpty(this._SiteName) && this._SiteName.ToLower() != "current")
                                {
                                    // A site name other than empty or "current" is prefixed to the
                                    // PersonalSpace value. The result also becomes the link target
                                    // for the /mysite photo.
                                    field = this._SiteName + field;
                                }

                                PersonalSpace = field;
                            }
                            else if (p.Name == "SPS-Birthday")
                            {
                                // 20130311 birthday as "month/day"
                                birthDt = DateTime.Parse(field);

                                if (trace)
                                {
                                    this.dmp += "<li>Birthdate=" + birthDt.ToShortDateString();
                                }

                                // The month-day pattern hides the year. In en-US, for example, it
                                // gives "March 11". birthDt is kept for the {birthday} check.
                                field = String.Format("{0:m}", birthDt);
                            }
                            else if (p.Name == "SPS-HireDate")
                            {
                                DateTime d = DateTime.Parse(field);
                                field = String.Format("{0:d}", d);
                            }
                            else if (p.Name == "Manager" || p.Name == "Assistant")
                            {

                                try
                                {
                                    // The property holds the other person's account. Their first
                                    // and last names replace it. If the lookup fails, field keeps
                                    // the encoded account text set earlier.
                                    Microsoft.Office.Server.UserProfiles.UserProfile up =
                                        profileManager.GetUserProfile(user[p.Name].Value.ToString());

                                    if (up["FirstName"].Value != null)
                                    {
                                        field = HttpUtility.HtmlEncode(up["FirstName"].ToString()) + "&nbsp;";
                                    }

                                    if (up["LastName"].Value != null)
                                    {
                                        field += HttpUtility.HtmlEncode(up["LastName"].ToString());
                                    }
                                }
                                catch (Exception e1)
                                {
                                    if (trace)
                                    {
                                        dmp += "<li>Manager/Assistant Error:" + e1.Message;
                                    }
                                }
                            }
                            else if (p.Type == "date")
                            {
                                // Any other date-typed property is shown in the short date pattern
                                // of the current culture.
                                DateTime d = DateTime.Parse(field);
                                // 20130911 was: d.ToShortDateString();
                                field = String.Format("{0:d}", d);
                            }

                            // Email and phone are captured after encoding and any special
                            // handling. They feed {email}, {phone} and the presence markup.
                            if (p.Name == "WorkEmail")
                            {
                                email = field;
                            }
                            else if (p.Name == "WorkPhone")
                            {
                                phone = field;
                            }
                        }
                        else if (p.Name == "PictureURL" && body.Contains("{PictureURL}"))
                        {
                            // 20130916 fetch default picture
                            if (SPVersion >= 15)
                            {
                                // An unset photo still gets an image when the body asks for
                                // {PictureURL}, so the card layout keeps its picture cell.
                                full = "/_layouts/15/images/person.gif";
                            }
                            else
                            {
                                // Below version 15 the default image is an embedded resource
                                // served through the page's web resource URL.
                                full = this.Page.ClientScript.GetWebResourceUrl(this.GetType(), "SolnoVik.avatar.gif");
                            }

                            photo = "<img class=AESpotlightPhoto border=0 src='" +
                                        full + "' " + photoStyle + ">";

                        }

                        // 2013-01-26: handle empty AboutMe fields
                        if (p.Name == "AboutMe" && body.Contains("{AboutMe}["))
                        {
                            if (trace)
                            {
                                this.dmp += "<li>clean up 'AboutMe':";
                            }

                            // The bracket qualifier is still present here only when AboutMe had no
                            // value. The whole "{AboutMe}[...]" is then removed, token included.
                            int p1 = body.IndexOf("{AboutMe}[");
                            int p2 = body.IndexOf("]", p1 + 1);
                            if (trace)
                            {
                                dmp += p1 + "/" + p2;
                            }

                            if (p2 > 0)
                            {
                                body = body.Remove(p1, p2 - p1 + 1);
                            }
                        }

                        // 20160428 - support [Name=label] qualifier
                        string qualif = "[" + p.Name + "=";
                        // A qualifier such as "[Department=Dept: ]" becomes "Dept: " when the
                        // property has text and disappears otherwise. This lets a label show only
                        // next to a filled value.
                        if (body.Contains(qualif))
                        {
                            int q1 = body.IndexOf(qualif);
                            int q2 = body.IndexOf("]", q1 + 1);

                            // The offset skips "[" plus the name plus "=". For Department (10
                            // letters) the label starts 12 characters after the opening bracket.
                            int q3 = p.Name.Length + 2;
                            string label = body.Substring(q1 + q3, q2 - q1 - q3);

                            if (trace)
                            {
                                this.dmp += "<li>Label found:" + label;
                            }

                            if (String.IsNullOrEmpty(field))
                            {
                                body = body.Replace(qualif + label + "]", "");
                            }
                            else
                            {
                                body = body.Replace(qualif + label + "]", label);
                            }
                        }

                        // 20161129 - keep body until last replacement done
                        body = body.Replace("{" + p.Name + "}", field);

                        // 20130923 - replace aggregate fields "{Account?}"
                        body = body.Replace("{" + p.Name + "?}", fieldLink);
                    }

                    // 20170918 expand HTML in presence: 'spimn'
                    String presence = "";
                    if (SPVersion >= 15)
                    {
                        // The image id includes the shared instance counter, so several cards on
                        // one page get distinct presence ids. The status is looked up by the work
                        // email.
                        presence = "<span class='ms-imnSpan'><a class='ms-imnlink ms-spimn-presenceLink' " +
                             "onclick='IMNImageOnClick(event);return false;' href='#'>" +
                             "<span class='ms-spimn-presenceWrapper ms-imnImg ms-spimn-imgSize-10x10'>" +
                             "<img name='imnmark' title='' class='ms-spimn-img ms-spimn-presence-offline-10x10x32' " +
                             "id='imn_" + MiroDex.UserSpotlightInstanceCounter + ",type=smtp' alt='Offline' " +
                             "src='/_layouts/15/images/spimn.png' sip=\"" + email + "\" " +
                             "showofflinepawn='1'></span></a></span>";
                    }
                    else
                    {
                        // The older markup calls IMNRC on image load. The email is
                        // JavaScript-string-encoded inside the handler.
                        presence = "<span><img border=0 height=\"12\" src=\"/_layouts/images/imnhdr.gif\" " +
                            "onload=\"IMNRC('" + HttpUtility.JavaScriptStringEncode(email) + "')\" ShowOfflinePawn=\"1\" alt=\"presence info\" " +
                            "id=\"AEMWP_pawn_" + email + "\" >&nbsp;</span>";
                    }

                    body = body.Replace("{Presence}", presence);

                    if (trace)
                    {
                        this.dmp += "<li>replacing Tokens..";
                    }

                    DateTime now = DateTime.Now;
                    // {date} uses the long date pattern and {time} the short time of the server
                    // clock.
                    body = body.Replace("{date}", String.Format("{0:D}", now));
                    body = body.Replace("{time}", now.ToShortTimeString());

                    // The icon folder follows the version: /_layouts/15 for 15 or later,
                    // /_layouts/14 otherwise.
                    if (body.Contains("{email}"))
                    {
                        String iconUrl = "";

                        if (SPVersion >= 15)
                        {
                            iconUrl = "/_layouts/15/images/SolnoVik/email.png";
                        }
                        else
                        {
                            iconUrl = "/_layouts/14/images/SolnoVik/email.png";
                        }

                        body = body.Replace("{email}", "<a href='mailto:" + email + "'" +
                            " title='send mail..'>" +
                            "<img style='vertical-align:bottom' src='" + iconUrl + "' border=0></a>");
                    }

                    if (body.Contains("{phone}"))
                    {
                        String iconUrl = "";

                        if (SPVersion >= 15)
                        {
                            iconUrl = "/_layouts/15/images/SolnoVik/phone.png";
                        }
                        else
                        {
                            iconUrl = "/_layouts/14/images/SolnoVik/phone.png";
                        }
                        body = body.Replace("{phone}", "<a href='tel:" + phone + "'" +
                            " title='call..'>" +
                            "<img style='vertical-align:bottom' src='" + iconUrl + "' border=0></a>");
                    }

                    // 20130327: support for additional user replacement replacement "{uid}" = current user
                    if (currentUser != null)
                    {
                        // These tokens are filled only when a current user was passed in.
                        // Otherwise they fall to the generic brace loop below, which treats them
                        // as profile property names.
                        body = body.Replace("{username}", currentUser.Name);
                        body = body.Replace("{usermail}", currentUser.Email);
                        body = body.Replace("{uid}", currentUser.LoginName);
                        body = body.Replace("{accountname}", accountName);
                    }

                    string tod = "";
                    // timeOfDay needs three ";"-separated greetings, for before 12:00, before
                    // 18:00 and the rest of the day. With fewer entries the index throws and is
                    // reported by the catch at the end.
                    string[] tods = timeOfDay.Split(';');
                    if (now.Hour < 12)
                    {
                        tod = tods[0];
                    }
                    else if (now.Hour < 18)
                    {
                        tod = tods[1];
                    }
                    else
                    {
                        tod = tods[2];
                    }
                    body = body.Replace("{timeofday}", tod);

                    // 20180109 only for birthday
                    if (body.Contains("{birthday}"))
                    {
                        String birthday = "";
                        // The greeting appears only on the stored birthday's day and month, by
                        // server time. Otherwise the token is removed.
                        if (birthDt != DateTime.MaxValue && now.Day == birthDt.Day && now.Month == birthDt.Month)
                        {
                            birthday = birthdayMessage;
                        }

                        body = body.Replace("{birthday}", birthday);
                    }

                    // 20180109 hire duration
                    if (body.Contains("{yearshired}"))
                    {
                        // Only the single-user hire-date check sets nbrYears, so other paths show
                        // "0 year". The plural "s" is added only above 1.
                        String y = nbrYears + " year";
                        if (nbrYears > 1)
                        {
                            y += "s";
                        }
                        body = body.Replace("{yearshired}", y);
                    }

                    // 20130328: general substitution code - support any user attributes (like Account, etc.)
                    if (body.Contains("{"))
                    {
                        // 20130328 support additional attribute insertion
                        int p1 = 0;
                        // Any remaining brace pair is read as a profile property name and replaced
                        // everywhere by its encoded value, or by empty text. Non-token text in
                        // braces, such as inline CSS rules, is consumed the same way.
                        do
                        {
                            p1 = body.IndexOf("{");
                            if (p1 >= 0)
                            {
                                int p2 = body.IndexOf("}", p1);
                                // An opening brace with no closing brace after it ends the
                                // substitution and leaves the rest as is.
                                if (p2 <= 0)
                                {
                                    break;
                                }

                                string subtypeValue = "";
                                string subtype = body.Substring(p1 + 1, p2 - p1 - 1);

                                if (trace)
                                {
                                    this.dmp += "<li>Subtype column:" + subtype;
                                }

                                try
                                {
                                    // An unknown name throws inside the try. The error is traced
                                    // and the token is replaced by empty text, so each pass
                                    // removes at least the token it found.
                                    if (user[subtype].Value != null)
                                    {
                                        subtypeValue = HttpUtility.HtmlEncode(user[subtype].Value.ToString());

                                        if (trace)
                                        {
                                            this.dmp += "=" + subtypeValue;
                                        }
                                    }
                                }
                                catch (Exception e1)
                                {
                                    if (trace)
                                    {
                                        this.dmp += "<li>Subtype Error:" + e1.Message;
                                    }
                                }

                                body = body.Replace("{" + subtype + "}", subtypeValue);
                            }
                        } while (p1 >= 0);
                    }

                    // The button calls a script function that opens editUrl in a modal dialog and
                    // refreshes the page when it closes. It is floated right above the body.
                    if (displayEditButton)
                    {
                        // 20130305 - direct modification of User Profile - MySite?
                        String showDialogFunction = "onclick=\"javascript:" +
                            "function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" +
                            // 20160518 - editUrl, 20180315 - SP2013
                            editUrl +
                            "', title:'Edit My Profile', dialogReturnValueCallback:function(dialogResult){" +
                                "SP.UI.ModalDialog.RefreshPage(dialogResult)}})}" +
                                "tdql1();\" href='#'";

                        body = "<div class=AESpotlightEditButton style='float:right;cursor:pointer' " + showDialogFunction + ">" +
                            editButton + "</div>" + body;
                    }

                    // 20180116 - Make SPSU Picture the MySite-Link
                    if (useMySite && !String.IsNullOrEmpty(photo) && !String.IsNullOrEmpty(PersonalSpace))
                    {
                        // The /mysite token variant makes the photo a link, but only when both a
                        // photo and a PersonalSpace value exist.
                        photo = "<a href='" + PersonalSpace + "'>" + photo + "</a>";
                    }

                    // The style attribute opened here is closed by the "'>" appended when the
                    // table starts in lit.
                    String tableStart = "<table class=AESpotlightContainer style='border-collapse:separate;";

                    // full width inside the SPFx frame
                    if (this.isSPFx)
                    {
                        tableStart += "width:100%;";
                    }

                    // A value with a dot after its first character is read as an image path,
                    // anything else as a color. For example, "#ffcc00" sets a background color,
                    // while "rgba(0,0,0,0.5)" yields the extension ".5)" and adds no style at all.
                    if (!String.IsNullOrEmpty(bgColor))
                    {
                        int p1 = bgColor.LastIndexOf('.');
                        if (p1 > 0)
                        {
                            // picture url - set as image
                            String ext = bgColor.Substring(p1).ToLower();

                            // image types: .bmp, .gif, .jpg, .png, .jpeg
                            if (".bmp.gif.jpg.png.jpeg".IndexOf(ext) >= 0)
                            {
                                // The extension only has to occur somewhere in the list string, so
                                // ".jpg" and ".jpeg" both qualify.
                                tableStart += ("background-image:url(\"" + HttpUtility.HtmlAttributeEncode(bgColor) + "\");background-size:cover");
                            }
                        }
                        else
                        {
                            tableStart += ("background-color:" + HttpUtility.HtmlAttributeEncode(bgColor));
                        }
                    }

                    // The picture cell is left open so that the layouts can close it alone or, in
                    // Wrap, put the body inside it.
                    String pictureCell = "<td valign=top class=AESpotlightPicture>" + photo;
                    // The markup is appended to lit and the whole of lit is written at the end,
                    // including any text it already held.
                    lit += tableStart + "'><tr>";

                    String bodyStyle = "";
                    // insert HTML tags
                    switch (this._Layout)
                    {
                        // Bottom puts the picture row above the body row. bodyStyle is still empty
                        // at this point.
                        case Layouts.Bottom:
                            lit += pictureCell + "</td></tr>";
                            lit += "<tr><td valign=top class=AESpotlightBody" + bodyStyle + ">" + body + "</td>";
                            cssStyle += (" .AESpotlightPicture {width:10%}");
                            break;
                        // Right puts the picture and the body side by side, with padding before
                        // the body.
                        case Layouts.Right:
                            lit += pictureCell + "</td>";
                            bodyStyle = "padding-left:10px;";
                            lit += "<td valign=top class=AESpotlightBody style='" + bodyStyle + "'>" + body + "</td>";
                            cssStyle += (" .AESpotlightPicture {width:10%}");
                            break;
                        // 20170918 wrap image into paragraph
                        case Layouts.Wrap:
                            // Wrap puts the body in the same cell as the photo, which the earlier
                            // float style lets the text flow around. Any other layout value adds
                            // no cells.
                            lit += pictureCell + body + "</td>";
                            break;
                    }

                    lit += "</tr></table>";

                    // The base paragraph rule comes first and _CSS is appended after it. Rules
                    // passed in through cssStyle sit in between.
                    cssStyle = ".AESpotlightContainer p {margin-bottom:4px;line-height:18px} " + cssStyle;

                    if (!String.IsNullOrEmpty(this._CSS))
                    {
                        cssStyle += (" .AESpotlightContainer {" + this._CSS + "}");
                    }

                    lit += "<style>" + cssStyle + "</style>";

                    // Nothing reaches the page until this single write. Failures before it produce
                    // only the error text below.
                    writer.Write(lit);
                }
                catch (System.Exception e)
                {
                    // Only failures from the rendering block land here. The message names the
                    // profile's first login account, and tracing adds the stack trace.
                    writer.Write("Error processing User Profile for " +
                        user.MultiloginAccounts[0] + ": " + e.Message);

                    if (trace)
                    {
                        this.dmp += ("<li>" + e.StackTrace);
                    }
                }
            }

            // 20120703 restore the context for the caller
            HttpContext.Current = saveContext;
        }
    }
}
