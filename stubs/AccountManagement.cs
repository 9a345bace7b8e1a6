// Stand-in for Active Directory's System.DirectoryServices.AccountManagement (absent from Mono; the NuGet
// package works on Windows only): the domain groups of App_Data/farm.xml and their accounts.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Stubs;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Domain
    }

    public enum IdentityType
    {
        Name
    }

    public class PrincipalContext : IDisposable
    {
        internal readonly XElement Farm = Stubs.Farm.Load();
        internal readonly string Domain;

        public PrincipalContext(ContextType contextType, string name)
        {
            Domain = name;
        }

        public void Dispose()
        {
        }
    }

    public class Principal
    {
        public string SamAccountName { get; internal set; }
    }

    public class GroupPrincipal : Principal, IDisposable
    {
        private PrincipalContext context;
        private XElement group;

        /** the domain group of that name, or null */
        public static GroupPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            XElement group = Farm.DomainGroup(context.Farm, identityValue);
            return group == null ? null : new GroupPrincipal { context = context, group = group, SamAccountName = identityValue };
        }

        /** the group's accounts of the context's domain; recursive: those of nested groups too */
        public IEnumerable<Principal> GetMembers(bool recursive)
        {
            return (recursive ? Farm.Members(context.Farm, group) : group.Elements("member").Select(m => m.Value))
                .Where(m => m.StartsWith(context.Domain + @"\", StringComparison.OrdinalIgnoreCase))
                .Select(m => new Principal { SamAccountName = m.Substring(context.Domain.Length + 1) });
        }

        public void Dispose()
        {
        }
    }
}
