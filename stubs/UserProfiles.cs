// Stand-in for SharePoint's user profile service (Microsoft.Office.Server.UserProfiles): the property
// definitions and profiles of App_Data/farm.xml, read through the service context handed in.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint;
using Stubs;

namespace Microsoft.Office.Server.UserProfiles
{
    public class UserProfileManager : IEnumerable
    {
        private readonly XElement farm;

        public UserProfileManager(SPServiceContext context)
        {
            farm = context.Farm;
        }

        public long Count
        {
            get { return farm.Elements("profile").Count(); }
        }

        /** the property definitions, in their order */
        public IEnumerable<Property> Properties
        {
            get { return farm.Elements("property").Select(e => new Property(e)); }
        }

        public UserProfile GetUserProfile(string accountName)
        {
            foreach (UserProfile profile in this)
            {
                if (Farm.Same(profile["AccountName"].ToString(), accountName))
                {
                    return profile;
                }
            }

            // An account without a profile throws ArgumentException in this stub, where SharePoint
            // throws its UserNotFoundException.
            throw new ArgumentException("No User Profile found for " + accountName);
        }

        public IEnumerator GetEnumerator()
        {
            return farm.Elements("profile").Select(e => new UserProfile(e)).GetEnumerator();
        }
    }

    public class Property
    {
        internal Property(XElement e)
        {
            Name = (string)e.Attribute("name");
            Type = (string)e.Attribute("type") ?? "string";
            ChoiceType = (string)e.Attribute("choice") ?? "None";
            IsMultivalued = (bool?)e.Attribute("multivalued") ?? false;
        }

        public string Name { get; }
        public string Type { get; }
        public string ChoiceType { get; }
        public bool IsMultivalued { get; }
    }

    /** one profile: an element a value, repeated for the values of a multi-valued property */
    public class UserProfile
    {
        private readonly XElement profile;

        internal UserProfile(XElement e)
        {
            profile = e;
        }

        public UserProfileValueCollection this[string name]
        {
            get { return new UserProfileValueCollection(profile.Elements().Where(e => Farm.Same(e.Name.LocalName, name)).Select(e => e.Value).ToList()); }
        }

        public string[] MultiloginAccounts
        {
            get { return new[] { this["AccountName"].ToString() }; }
        }
    }

    public class UserProfileValueCollection : IEnumerable
    {
        private readonly List<string> values;

        internal UserProfileValueCollection(List<string> values)
        {
            this.values = values;
        }

        /** the first value, null when there is none */
        public object Value
        {
            get { return values.FirstOrDefault(); }
        }

        public override string ToString()
        {
            return values.FirstOrDefault() ?? "";
        }

        public IEnumerator GetEnumerator()
        {
            return values.GetEnumerator();
        }
    }
}
