// Stand-in data for SharePoint, its user profile service and Active Directory: all of them read the
// site's App_Data/farm.xml, found through the application's path (HttpContext.Current may be null).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Hosting;
using System.Xml.Linq;

namespace Stubs
{
    internal static class Farm
    {
        internal static XElement Load()
        {
            return XDocument.Load(Path.Combine(HostingEnvironment.ApplicationPhysicalPath, "App_Data", "farm.xml")).Root;
        }

        internal static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /** the domain group with this name or login, or null */
        internal static XElement DomainGroup(XElement farm, string nameOrLogin)
        {
            return farm.Elements("domaingroup").FirstOrDefault(g =>
                Same((string)g.Attribute("name"), nameOrLogin) || Same((string)g.Attribute("login"), nameOrLogin));
        }

        /** the accounts of a domain group, those of nested groups included */
        internal static IEnumerable<string> Members(XElement farm, XElement group)
        {
            foreach (XElement member in group.Elements("member"))
            {
                XElement nested = DomainGroup(farm, member.Value);
                foreach (string account in nested == null ? new[] { member.Value } : Members(farm, nested))
                {
                    yield return account;
                }
            }
        }
    }
}
