/*
 * Runs PrinterMapper's static entry points against the stub directory, printer store and licence
 * code. The constructor writes one domain in which this machine and user exist, points the stubs'
 * environment variables at Dir and resets PrinterMapper's settings. Each test then builds
 * printers.xml from the Shared and LocalPrinter helpers, runs MapPrinters through Map, and checks
 * the store's lines (in the Name, Local, Default form that Printer.Save writes) or the log.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using DraleRia;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Xunit;

namespace DraleRia.Tests
{
    /// <summary>
    /// Each test writes its own domain file, printer store and printers.xml into Dir (the folder
    /// the test config names) and runs the program's own code. PrinterMapper keeps its state in
    /// statics, so the tests of this one class run one at a time.
    /// </summary>
    public class PrinterMapperTests
    {
        /// <summary>
        /// The constructor deletes and recreates this folder, so no store, log, licence or policy
        /// file is left over from an earlier test.
        /// </summary>
        const string Dir = "/tmp/PrinterMapperTests";
        /// <summary>
        /// These come from the running environment because the stub's GetComputerSite matches
        /// Environment.MachineName, so the domain's Computer and User entries must carry these
        /// exact names.
        /// </summary>
        static readonly string Machine = Environment.MachineName;
        static readonly string User = Environment.UserName;
        /// <summary>
        /// The computer sits two OUs deep, so the OU filters can tell its direct parent, OU=Lab,
        /// from its grandparent, OU=Site1.
        /// </summary>
        static readonly string ComputerDn = "CN=" + Machine + ",OU=Lab,OU=Site1,DC=example,DC=local";
        static readonly string Store = Path.Combine(Dir, "printers.txt");
        static readonly string Log = Path.Combine(Dir, "PrinterMapper.log");

        public PrinterMapperTests()
        {
            if (Directory.Exists(Dir)) { Directory.Delete(Dir, true); }
            Directory.CreateDirectory(Dir);
            // Direct links: the computer is in LabPCs (Global) and LocalPrinting (DomainLocal),
            // and LabPCs is in AllPCs (Universal). The user is in Printing and LocalPrinting, and
            // Printing is in Staff. Staff and AllPCs are reached only through nesting, and Other
            // has no members.
            File.WriteAllText(Path.Combine(Dir, "domain.xml"),
                "<Domain dns='example.local' dc='dc1' dn='DC=example,DC=local'>" +
                "<Computer name='" + Machine + "' dn='" + ComputerDn + "' site='HQ' sid='S-1-5-21-1-2-3-1001' groups='LabPCs,LocalPrinting' />" +
                "<User sam='" + User + "' name='" + User + "' dn='CN=" + User + ",OU=Staff,DC=example,DC=local' sid='S-1-5-21-1-2-3-1002' groups='Printing,LocalPrinting' />" +
                "<Group sam='LabPCs' sid='S-1-5-21-1-2-3-2001' scope='Global' groups='AllPCs' />" +
                "<Group sam='AllPCs' sid='S-1-5-21-1-2-3-2002' scope='Universal' />" +
                "<Group sam='Printing' sid='S-1-5-21-1-2-3-2003' scope='Global' groups='Staff' />" +
                "<Group sam='Staff' sid='S-1-5-21-1-2-3-2004' scope='Global' />" +
                "<Group sam='LocalPrinting' sid='S-1-5-21-1-2-3-2005' scope='DomainLocal' />" +
                "<Group sam='Other' sid='S-1-5-21-1-2-3-2006' scope='Global' />" +
                "</Domain>");
            // The stubs read these variables on every call, so setting them here covers every call
            // in the test.
            Environment.SetEnvironmentVariable("PRINTERMAPPER_DOMAIN", Path.Combine(Dir, "domain.xml"));
            Environment.SetEnvironmentVariable("PRINTERMAPPER_PRINTERS", Store);
            // PrinterMapper keeps these in statics, so each one is reset here; otherwise a value
            // such as DeleteNetworkPrinters = "1" or a changed LoggingPath would carry over into
            // the next test.
            PrinterMapper.LoggingPath = Dir;
            PrinterMapper.Logging = "1";
            PrinterMapper.XMLPathAuthentication = "0";
            PrinterMapper.DeleteNetworkPrinters = "0";
        }

        /// <summary>
        /// Action C adds the queue and D deletes it; default '1' asks for the printer to become the
        /// default. Filters, when given, are raw filter elements wrapped in one Filters element.
        /// </summary>
        static string Shared(string path, string filters = null, string action = "C", string isDefault = "0")
        {
            return "<SharedPrinter><Properties action='" + action + "' path='" + path + "' default='" + isDefault + "' />" + (filters == null ? "" : "<Filters>" + filters + "</Filters>") + "</SharedPrinter>";
        }

        static string LocalPrinter(string name, string filters = null)
        {
            return "<LocalPrinter><Properties action='D' name='" + name + "' default='0' />" + (filters == null ? "" : "<Filters>" + filters + "</Filters>") + "</LocalPrinter>";
        }

        /// <summary>Writes the store and printers.xml, runs MapPrinters and gives the store's lines.</summary>
        static string[] Map(string printers, params string[] store)
        {
            // The store is written before the policy, so each run starts from exactly the given
            // lines; with none given, the store is an empty file.
            File.WriteAllLines(Store, store);
            File.WriteAllText(Path.Combine(Dir, "printers.xml"), "<Printers>" + printers + "</Printers>");
            PrinterMapper.MapPrinters();
            return File.ReadAllLines(Store);
        }

        [Fact]
        public void LicenceMissingOrSignedWithAnotherKeyIsRefused()
        {
            PrinterMapper.programfilespath = Dir;
            // The freshly made Dir holds no licence yet, so this refusal is for a missing file.
            Assert.False(PrinterMapper.ValidateLicense());

            // A fresh P-256 key pair cannot be the key that PrinterMapper checks with, so a
            // well-formed licence still fails on its signature.
            var generator = new ECKeyPairGenerator();
            generator.Init(new ECKeyGenerationParameters(X9ObjectIdentifiers.Prime256v1, new SecureRandom()));
            AsymmetricCipherKeyPair keys = generator.GenerateKeyPair();
            var licence = new XElement("License", new XElement("Type", "Standard"), new XElement("Expiration", DateTime.UtcNow.AddYears(1).ToString("r")));
            // The signed bytes are the licence without its Signature element and without
            // formatting. These are the same bytes the stub's VerifySignature rebuilds, and the
            // expiry lies a year ahead, so only the key differs.
            var data = Encoding.UTF8.GetBytes(licence.ToString(SaveOptions.DisableFormatting));
            var signer = SignerUtilities.GetSigner("SHA256withECDSA");
            signer.Init(true, keys.Private);
            signer.BlockUpdate(data, 0, data.Length);
            licence.Add(new XElement("Signature", Convert.ToBase64String(signer.GenerateSignature())));
            Directory.CreateDirectory(Path.Combine(Dir, "printer mapper"));
            File.WriteAllText(Path.Combine(Dir, "printer mapper", "license.lic"), licence.ToString());

            // Confirms the licence sits where PrinterMapper looks, so the next refusal comes from
            // the signature and not from a missing file.
            Assert.True(File.Exists(PrinterMapper.programfilespath + "\\printer mapper\\license.lic"));
            Assert.False(PrinterMapper.ValidateLicense());
        }

        [Fact]
        public void SharedPrintersAreAddedMadeDefaultAndDeleted()
        {
            // Expected: q1 is added; q2 is added and made default; old is deleted; notaqueue fails
            // the stub's \\server\queue pattern, so nothing is added for it and a failure is
            // logged.
            var store = Map(
                Shared(@"\\srv\q1") + Shared(@"\\srv\q2", isDefault: "1") + Shared(@"\\srv\old", action: "D") + Shared("notaqueue"),
                "\\\\srv\\old\tFalse\tTrue");

            // New queues are appended in policy order with Local False. q2 is the only default
            // because the stub's SetDefaultPrinter clears Default on every other printer, and old,
            // the earlier default, is gone.
            Assert.Equal(new[] { "\\\\srv\\q1\tFalse\tFalse", "\\\\srv\\q2\tFalse\tTrue" }, store);
            Assert.Contains("Failed to Add Printer - notaqueue", File.ReadAllText(Log));
        }

        [Fact]
        public void ItemLevelTargetingDecidesWhichPrintersAreAdded()
        {
            string ip = PrinterMapper.GetLocalIPAddress();
            Func<string, string> computer = name => "<FilterComputer bool='AND' not='0' type='NETBIOS' name='" + name + "' />";
            Func<string, string, string> group = (name, userContext) => "<FilterGroup bool='AND' not='0' name='" + name + "' userContext='" + userContext + "' />";
            Func<string, string, string, string> ou = (name, directMember, userContext) => "<FilterOrgUnit bool='AND' not='0' name='" + name + "' directMember='" + directMember + "' userContext='" + userContext + "' />";
            string site = "<FilterSite bool='AND' not='0' name='HQ' />";
            // The user is given as DOMAIN\name; the stub's FindOne drops everything up to the
            // backslash before it matches sAMAccountName.
            string user = "<FilterUser bool='AND' not='0' name='" + Environment.UserDomainName + "\\" + User + "' />";

            // Left out: othercomputer, othergroup, parentou (directMember 1 with the grandparent
            // OU), outofrange, skippedand and lefttoright. subou, given in lower case as a bare OU
            // with directMember 0, is kept. firsttrue is kept even though its last AND filter is
            // false, while lefttoright, which differs only in a false first filter, is not.
            var store = Map(
                Shared(@"\\srv\computer", computer(Machine)) +
                Shared(@"\\srv\wildcard", computer(Machine.Substring(0, 1) + "*")) +
                Shared(@"\\srv\othercomputer", computer("NOT-" + Machine)) +
                Shared(@"\\srv\user", user) +
                Shared(@"\\srv\usergroup", group("Staff", "1")) +
                Shared(@"\\srv\computergroup", group("AllPCs", "0")) +
                Shared(@"\\srv\othergroup", group("Other", "1")) +
                Shared(@"\\srv\ou", ou("OU=Lab,OU=Site1,DC=example,DC=local", "1", "0")) +
                Shared(@"\\srv\parentou", ou("OU=Site1,DC=example,DC=local", "1", "0")) +
                Shared(@"\\srv\subou", ou("ou=site1", "0", "0")) +
                Shared(@"\\srv\userou", ou("OU=Staff,DC=example,DC=local", "1", "1")) +
                Shared(@"\\srv\site", site) +
                Shared(@"\\srv\iprange", "<FilterIpRange bool='AND' not='0' min='" + ip + "' max='" + ip + "' />") +
                Shared(@"\\srv\outofrange", "<FilterIpRange bool='AND' not='0' min='0.0.0.1' max='0.0.0.2' />") +
                Shared(@"\\srv\skippedand", computer("NOT-" + Machine) + site) +
                Shared(@"\\srv\nested", computer("NOT-" + Machine) + "<FilterCollection bool='OR' not='0'>" + site + user + "</FilterCollection>") +
                Shared(@"\\srv\firsttrue", computer(Machine) + site.Replace("AND", "OR") + group("Other", "1")) +
                Shared(@"\\srv\lefttoright", computer("NOT-" + Machine) + site.Replace("AND", "OR") + group("Other", "1")));

            Assert.Equal(
                new[] { "computer", "wildcard", "user", "usergroup", "computergroup", "ou", "subou", "userou", "site", "iprange", "nested", "firsttrue" },
                store.Select(line => line.Split('\t')[0].Substring(6)));
        }

        [Fact]
        public void LocalPrintersAreDeletedWhenTheirFiltersMatch()
        {
            string ip = PrinterMapper.GetLocalIPAddress();
            // These filters carry no not attribute. InRange, ThisComputer and ThisOu match, and
            // NoFilters has no filters; all four are expected to be deleted. NoMatch has three
            // false filters and is expected to stay.
            var store = Map(
                LocalPrinter("InRange", "<FilterIpRange bool='AND' min='" + ip + "' max='" + ip + "' />") +
                LocalPrinter("ThisComputer", "<FilterComputer bool='AND' name='" + Machine + "' />") +
                LocalPrinter("ThisOu", "<FilterOrgUnit bool='AND' name='OU=Lab,OU=Site1,DC=example,DC=local' directMember='1' />") +
                LocalPrinter("NoMatch", "<FilterIpRange bool='AND' min='0.0.0.1' max='0.0.0.2' /><FilterComputer bool='AND' name='NOT-" + Machine + "' /><FilterOrgUnit bool='AND' name='OU=Site1,DC=example,DC=local' directMember='1' />") +
                LocalPrinter("NoFilters"),
                "InRange\tTrue\tFalse", "ThisComputer\tTrue\tFalse", "ThisOu\tTrue\tFalse", "NoMatch\tTrue\tTrue", "NoFilters\tTrue\tFalse");

            Assert.Equal(new[] { "NoMatch\tTrue\tTrue" }, store);
        }

        [Fact]
        public void DeleteNetworkPrintersClearsNetworkPrintersBeforeThePolicy()
        {
            PrinterMapper.DeleteNetworkPrinters = "1";
            // This policy is not well-formed XML, and the network printer already present is
            // expected to stay.
            Assert.Equal(new[] { "\\\\srv\\kept\tFalse\tTrue" }, Map("<SharedPrinter>", "\\\\srv\\kept\tFalse\tTrue"));

            // Here the policy is read, so the stale network printer is expected to be removed,
            // while the local printer stays and the granted queue is appended after it.
            var store = Map(Shared(@"\\srv\granted"), "\\\\srv\\stale\tFalse\tTrue", "Local\tTrue\tFalse");

            Assert.Equal(new[] { "Local\tTrue\tFalse", "\\\\srv\\granted\tFalse\tFalse" }, store);
        }

        [Fact]
        public void LoggingWritesTheRunUnderTheExpandedLoggingPath()
        {
            Directory.CreateDirectory(Path.Combine(Dir, "logs"));
            Environment.SetEnvironmentVariable("PRINTERMAPPER_TEST_LOGS", Path.Combine(Dir, "logs"));
            // The log is expected in the folder that the variable names, not in Dir.
            PrinterMapper.LoggingPath = "%PRINTERMAPPER_TEST_LOGS%";
            Map(Shared(@"\\srv\logged"));

            var log = File.ReadAllText(Path.Combine(Dir, "logs", "PrinterMapper.log"));
            Assert.Contains("PrinterMapper Started", log);
            Assert.Contains("distinguished name: " + ComputerDn, log);
            Assert.Contains("Added Printer - \\\\srv\\logged", log);
        }

        [Fact]
        public void PolicyFileMissingMapsNothingAndAuthenticatedLoadMapsIt()
        {
            // The fresh Dir has no printers.xml, so the run must leave the empty store untouched
            // and log the path error.
            File.WriteAllText(Store, "");
            PrinterMapper.MapPrinters();
            Assert.Equal("", File.ReadAllText(Store));
            Assert.Contains("Error in XML Path", File.ReadAllText(Log));

            PrinterMapper.XMLPathAuthentication = "1";
            Assert.Equal(new[] { "\\\\srv\\fetched\tFalse\tFalse" }, Map(Shared(@"\\srv\fetched")));
        }

        [Fact]
        public void GroupMembershipSeesNestedGroupsAndTheTokenGroupKinds()
        {
            // Staff and AllPCs are reached only through Printing and LabPCs, so these checks hold
            // only if nested groups are followed, as the stub's RefreshCache does.
            Assert.True(PrinterMapper.IsUserInSecurityGroup(User, "Staff"));
            Assert.True(PrinterMapper.IsComputerInSecurityGroup(Machine, "AllPCs"));
            // LocalPrinting is DomainLocal. The expected results agree with the stub's
            // tokenGroups, which include it, for the SecurityGroup checks, and with
            // tokenGroupsGlobalAndUniversal, which leave it out, for the AllGroup checks.
            Assert.True(PrinterMapper.IsUserInSecurityGroup(User, "LocalPrinting"));
            Assert.False(PrinterMapper.IsUserInAllGroup(User, "LocalPrinting"));
            Assert.True(PrinterMapper.IsComputerInAllGroup(Machine, "AllPCs"));
            Assert.False(PrinterMapper.IsComputerInAllGroup(Machine, "LocalPrinting"));
            Assert.False(PrinterMapper.IsUserInSecurityGroup(User, "Nobody"));
        }
    }
}
