// Stand-in for SharePoint's server object model (Microsoft.SharePoint, .Administration, .Utilities):
// the farm, site, web, users and groups of App_Data/farm.xml, with the members that the web part calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Xml.Linq;
using Stubs;

namespace Microsoft.SharePoint
{
    public class SPContext
    {
        public static SPContext Current
        {
            // Never null here and built anew on every call, unlike SharePoint, where Current
            // belongs to the HTTP request and is null outside one.
            get { return new SPContext(); }
        }

        public SPSite Site { get; } = new SPSite((string)Farm.Load().Attribute("url"));

        public SPWeb Web
        {
            get { return Site.RootWeb; }
        }
    }

    public class SPSite : IDisposable
    {
        internal readonly XElement Farm = Stubs.Farm.Load();

        public SPSite(string url)
        {
            Url = url;
        }

        public string Url { get; }

        public SPWeb RootWeb
        {
            get { return OpenWeb(); }
        }

        public SPWeb OpenWeb()
        {
            return new SPWeb(this);
        }

        /// <summary>
        /// Releases nothing, unlike SharePoint's SPSite, whose Dispose frees the unmanaged
        /// resources the site holds.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class SPWeb : IDisposable
    {
        internal SPWeb(SPSite site)
        {
            Site = site;
        }

        public SPSite Site { get; }

        public string Url
        {
            get { return Site.Url; }
        }

        public string Title
        {
            get { return (string)Site.Farm.Attribute("title"); }
        }

        /** the farm user signed in to this request */
        public SPUser CurrentUser
        {
            get
            {
                HttpContext context = HttpContext.Current;
                return context == null || context.User == null ? null : User(context.User.Identity.Name);
            }
        }

        /** whether the signed-in user is a site collection administrator (farm.xml: siteadmin="true") */
        public bool UserIsSiteAdmin
        {
            get { return CurrentUser != null && CurrentUser.SiteAdmin; }
        }

        /** users and domain groups */
        public List<SPUser> AllUsers
        {
            get { return Site.Farm.Elements().Where(e => e.Attribute("login") != null).Select(e => new SPUser(e)).ToList(); }
        }

        /** SharePoint groups by name; an unknown name throws */
        public Dictionary<string, SPGroup> Groups
        {
            get
            {
                return Site.Farm.Elements("group").ToDictionary(g => (string)g.Attribute("name"),
                    g => new SPGroup(g.Elements("member").Select(m => User(m.Value)).ToList()), StringComparer.OrdinalIgnoreCase);
            }
        }

        private SPUser User(string login)
        {
            return AllUsers.FirstOrDefault(u => Stubs.Farm.Same(u.LoginName, login));
        }

        public void Dispose()
        {
        }
    }

    public class SPUser
    {
        internal SPUser(XElement e)
        {
            LoginName = (string)e.Attribute("login");
            Name = (string)e.Attribute("name");
            Email = (string)e.Attribute("email");
            IsDomainGroup = e.Name == "domaingroup";
            SiteAdmin = (bool?)e.Attribute("siteadmin") ?? false;
        }

        internal bool SiteAdmin { get; }

        public string LoginName { get; }
        public string Name { get; }
        public string Email { get; }
        public bool IsDomainGroup { get; }
    }

    public class SPGroup
    {
        internal SPGroup(List<SPUser> users)
        {
            Users = users;
        }

        public List<SPUser> Users { get; }
    }

    /** runs the code as the application pool would: here the process already is */
    public static class SPSecurity
    {
        public static void RunWithElevatedPrivileges(Action code)
        {
            // Runs the delegate under the caller's own identity with no elevation, unlike
            // SharePoint, which runs it as the application pool account.
            code();
        }
    }

    /** the service context that the user profile service reads its farm from */
    public class SPServiceContext
    {
        internal readonly XElement Farm = Stubs.Farm.Load();

        public static SPServiceContext Current
        {
            get { return new SPServiceContext(); }
        }
    }
}

namespace Microsoft.SharePoint.Administration
{
    public class SPFarm
    {
        public static SPFarm Local
        {
            get { return new SPFarm(); }
        }

        public Version BuildVersion
        {
            get { return new Version((string)Farm.Load().Attribute("version")); }
        }
    }
}

namespace Microsoft.SharePoint.Utilities
{
    public class SPPrincipalInfo
    {
        public string DisplayName { get; internal set; }
        public string LoginName { get; internal set; }
    }

    public static class SPUtility
    {
        /** the members of a domain group, found by its name or login; null for an unknown group */
        public static SPPrincipalInfo[] GetPrincipalsInGroup(SPWeb web, string input, int maxCount, out bool reachedMaxCount)
        {
            XElement group = Farm.DomainGroup(web.Site.Farm, input);
            reachedMaxCount = false;
            if (group == null)
            {
                return null;
            }

            List<SPPrincipalInfo> members = Farm.Members(web.Site.Farm, group).Select(m => new SPPrincipalInfo
            {
                LoginName = m,
                DisplayName = web.AllUsers.Where(u => u.LoginName.EndsWith("|" + m, StringComparison.OrdinalIgnoreCase))
                    .Select(u => u.Name).FirstOrDefault() ?? m
            }).ToList();
            reachedMaxCount = members.Count > maxCount;
            return members.Take(maxCount).ToArray();
        }
    }
}
