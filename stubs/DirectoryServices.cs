// Stand-in for Active Directory (System.DirectoryServices, its AccountManagement and
// ActiveDirectory namespaces), which only a Windows domain has. The domain is an XML file named by
// PRINTERMAPPER_DOMAIN:
// <Domain dns="example.local" dc="dc1" dn="DC=example,DC=local">
//   <Computer name="PC1" dn="CN=PC1,OU=Lab,DC=example,DC=local" site="HQ" sid="S-1-5-21-1-2-3-1001" groups="LabPCs" />
//   <User sam="alice" name="alice" dn="CN=alice,OU=Staff,DC=example,DC=local" sid="S-1-5-21-1-2-3-1002" groups="Printing" />
//   <Group sam="LabPCs" sid="S-1-5-21-1-2-3-2001" scope="Global" groups="AllPCs,Printing" />
// </Domain>
// groups names, by sAMAccountName, the groups an object belongs to directly; scope is Global,
// Universal or DomainLocal. An object with no dn stands at the domain's root. Credentials are taken as given: no sign-in is rebuilt.
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Xml.Linq;

namespace System.DirectoryServices.AccountManagement
{
    internal static class DomainFile
    {
        public static XElement Load()
        {
            var path = Environment.GetEnvironmentVariable("PRINTERMAPPER_DOMAIN");
            if (path == null || !File.Exists(path))
            {
                throw new InvalidOperationException("The server could not be contacted.");
            }
            return XElement.Load(path);
        }

        public static bool Same(string left, string right)
        {
            return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }

        public static bool Beneath(string dn, string container)
        {
            return string.IsNullOrEmpty(container) || Same(dn, container) || (dn ?? "").EndsWith("," + container, StringComparison.OrdinalIgnoreCase);
        }

        public static string NameOf(XElement entry)
        {
            return (string)entry.Attribute("name") ?? (string)entry.Attribute("sam");
        }

        public static string SamOf(XElement entry)
        {
            return (string)entry.Attribute("sam") ?? (string)entry.Attribute("name");
        }
    }

    public enum ContextType
    {
        Domain = 1
    }

    public enum IdentityType
    {
        SamAccountName = 0,
        Name = 1
    }

    /// <summary>
    /// Throws, as an unreachable server does, when name is neither the DC's nor the domain's name;
    /// a container DN limits what is found to the objects beneath it.
    /// </summary>
    public class PrincipalContext : IDisposable
    {
        internal readonly XElement domain;
        private readonly string container;

        public PrincipalContext(ContextType contextType, string name, string container)
        {
            domain = DomainFile.Load();
            if (!(DomainFile.Same(name, (string)domain.Attribute("dc")) || DomainFile.Same(name, (string)domain.Attribute("dns"))) || !DomainFile.Beneath(container, (string)domain.Attribute("dn")))
            {
                throw new InvalidOperationException("The server could not be contacted.");
            }
            this.container = container;
        }

        public PrincipalContext(ContextType contextType, string name, string container, string userName, string password) : this(contextType, name, container)
        {
        }

        internal IEnumerable<XElement> Objects(string kind)
        {
            // An object with no dn (groups, say) stands at the domain's root.
            return domain.Elements(kind).Where(entry => DomainFile.Beneath((string)entry.Attribute("dn") ?? (string)domain.Attribute("dn"), container));
        }

        public void Dispose()
        {
        }
    }

    public abstract class Principal : IDisposable
    {
        internal readonly PrincipalContext context;
        internal XElement entry;

        protected Principal(PrincipalContext context)
        {
            this.context = context;
        }

        public string Name { get; set; }

        public string DistinguishedName
        {
            get { return (string)entry.Attribute("dn"); }
        }

        public SecurityIdentifier Sid
        {
            get { return new SecurityIdentifier((string)entry.Attribute("sid")); }
        }

        public object GetUnderlyingObject()
        {
            return new DirectoryEntry(context.domain, entry);
        }

        public void Dispose()
        {
        }

        /// <summary>Computer, User or Group: the element name of this kind in the domain file.</summary>
        internal string Kind
        {
            get { return GetType().Name.Replace("Principal", ""); }
        }

        internal Principal Found(XElement found)
        {
            var principal = (Principal)MemberwiseClone();
            principal.entry = found;
            principal.Name = DomainFile.NameOf(found);
            return principal;
        }

        /// <summary>By sAMAccountName (also DOMAIN\name) or by Name; null when nothing fits.</summary>
        internal Principal FindOne(IdentityType identityType, string identityValue)
        {
            var value = identityType == IdentityType.SamAccountName ? identityValue.Substring(identityValue.IndexOf('\\') + 1) : identityValue;
            var found = context.Objects(Kind).FirstOrDefault(e => DomainFile.Same(value, identityType == IdentityType.SamAccountName ? DomainFile.SamOf(e) : DomainFile.NameOf(e)));
            return found == null ? null : Found(found);
        }
    }

    public class ComputerPrincipal : Principal
    {
        public ComputerPrincipal(PrincipalContext context) : base(context)
        {
        }

        public static ComputerPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            return (ComputerPrincipal)new ComputerPrincipal(context).FindOne(identityType, identityValue);
        }
    }

    public class UserPrincipal : Principal
    {
        public UserPrincipal(PrincipalContext context) : base(context)
        {
        }

        public static UserPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            return (UserPrincipal)new UserPrincipal(context).FindOne(identityType, identityValue);
        }
    }

    public class GroupPrincipal : Principal
    {
        public GroupPrincipal(PrincipalContext context) : base(context)
        {
        }

        public static GroupPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            return (GroupPrincipal)new GroupPrincipal(context).FindOne(identityType, identityValue);
        }
    }

    /// <summary>Finds the objects of the example's kind by the example's Name.</summary>
    public class PrincipalSearcher
    {
        private readonly Principal example;

        public PrincipalSearcher(Principal queryFilter)
        {
            example = queryFilter;
        }

        public IEnumerable<Principal> FindAll()
        {
            return example.context.Objects(example.Kind).Where(e => example.Name == null || DomainFile.Same(DomainFile.NameOf(e), example.Name)).Select(example.Found).ToList();
        }
    }
}

namespace System.DirectoryServices
{
    public class DirectoryEntry
    {
        private readonly XElement domain;
        private readonly XElement entry;

        internal DirectoryEntry(XElement domain, XElement entry)
        {
            this.domain = domain;
            this.entry = entry;
        }

        public Dictionary<string, List<object>> Properties { get; } = new Dictionary<string, List<object>>();

        /// <summary>
        /// Loads tokenGroups, the binary SIDs of every group the object belongs to, nested groups
        /// included; tokenGroupsGlobalAndUniversal leaves out the domain-local groups.
        /// </summary>
        public void RefreshCache(string[] propertyNames)
        {
            foreach (var propertyName in propertyNames)
            {
                if (propertyName != "tokenGroups" && propertyName != "tokenGroupsGlobalAndUniversal")
                {
                    throw new NotSupportedException(propertyName);
                }
                var groups = new List<XElement>();
                var pending = new Queue<XElement>(new[] { entry });
                while (pending.Count > 0)
                {
                    foreach (var name in ((string)pending.Dequeue().Attribute("groups") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        var group = domain.Elements("Group").FirstOrDefault(g => DomainFile.Same(DomainFile.SamOf(g), name.Trim()));
                        if (group != null && !groups.Contains(group))
                        {
                            groups.Add(group);
                            pending.Enqueue(group);
                        }
                    }
                }
                Properties[propertyName] = groups
                    .Where(g => propertyName == "tokenGroups" || !DomainFile.Same((string)g.Attribute("scope"), "DomainLocal"))
                    .Select(g => new SecurityIdentifier((string)g.Attribute("sid")))
                    .Select(sid => { var binary = new byte[sid.BinaryLength]; sid.GetBinaryForm(binary, 0); return (object)binary; })
                    .ToList();
            }
        }
    }
}

namespace System.DirectoryServices.ActiveDirectory
{
    public class ActiveDirectorySite
    {
        public string Name { get; private set; }

        /// <summary>The site of the computer named Environment.MachineName; throws when it is not in the domain.</summary>
        public static ActiveDirectorySite GetComputerSite()
        {
            var computer = DomainFile.Load().Elements("Computer").FirstOrDefault(e => DomainFile.Same(DomainFile.NameOf(e), Environment.MachineName));
            if (computer == null)
            {
                throw new InvalidOperationException("The computer is not in a site.");
            }
            return new ActiveDirectorySite { Name = (string)computer.Attribute("site") ?? "" };
        }
    }
}
