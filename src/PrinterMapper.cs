/*
 * Applies a printer policy for the current machine and user. Main checks a licence file, then
 * MapPrinters optionally waits for an AD site, looks up the computer's and user's distinguished
 * names, loads an XML policy and walks its SharedPrinter and LocalPrinter entries. Shared entries
 * go through FilterCollection, which tests nested filter elements against the machine, user,
 * groups, OUs, site and IPv4 address. Matching entries go to ProcessPrinter, which adds, defaults
 * or deletes connections through WMI Win32_Printer queries. State moves between these methods
 * through static fields, so MapPrinters must create the debug writer and set printQueue,
 * printQueueDefault and action before any filter or ProcessPrinter runs.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Security.Principal;
using System.Xml;
using System.Configuration;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Management;
using System.IO;
using NetTools;
using Portable.Licensing;
using Portable.Licensing.Validation;
using System.Windows.Forms;

namespace DraleRia
{
    /// <summary>
    /// All members are static, so the class runs as one process-wide pass, and the fields below act
    /// as that pass's working variables, overwritten entry by entry.
    /// </summary>
    public class PrinterMapper
    {
        /// <summary>
        /// Key that ValidateLicense passes to the Signature check. A licence file signed with a
        /// non-matching key produces a validation failure, and Main then skips mapping.
        /// </summary>
        public static string publicKey = "MIIBKjCB4wYHKoZIzj0CATCB1wIBATAsBgcqhkjOPQEBAiEA/////wAAAAEAAAAAAAAAAAAAAAD///////////////8wWwQg/////wAAAAEAAAAAAAAAAAAAAAD///////////////wEIFrGNdiqOpPns+u9VXaYhrxlHQawzFOw9jvOPD4n0mBLAxUAxJ02CIbnBJNqZnjhE50mt4GffpAEIQNrF9Hy4SxCR/i85uVjpEDydwN9gS3rM6D0oTlF2JjClgIhAP////8AAAAA//////////+85vqtpxeehPO5ysL8YyVRAgEBA0IABGciWBGoXbssOlRztv/z+zVG0dGqjRM23dMB+fNryR4EGJxbJQThofphid1p1l0picSi6hItbZOTFAqZeilSL6U=";

        /// <summary>
        /// Set only by the wait loop in MapPrinters, and only when WaitForSite is "1".
        /// </summary>
        public static ActiveDirectorySite site;
        /// <summary>
        /// Computer DN from the AD search. It stays empty if no computer object is found, and
        /// FilterOrgUnit and the LocalPrinter OU test then compare against an empty string.
        /// </summary>
        public static string distinguishedName = "";
        public static string userdistinguishedName = "";
        /// <summary>
        /// Queue path or local name of the current XML entry. ProcessPrinter and the filter log
        /// lines read it, so it must be set before either is called.
        /// </summary>
        public static string printQueue = "";
        /// <summary>
        /// "1" makes ProcessPrinter set the added printer as default; any other value leaves the
        /// default alone.
        /// </summary>
        public static string printQueueDefault = "";
        /// <summary>
        /// "D" deletes. For shared entries any other value adds; for local entries any other value
        /// does nothing.
        /// </summary>
        public static string action = "";
        /// <summary>
        /// "1" tests the DN's parent container for equality, and "0" tests for the filter name as a
        /// substring anywhere in the DN.
        /// </summary>
        public static string directMember = "";
        /// <summary>
        /// These settings are read in the static initializer, so a missing key makes ToString throw
        /// on null and the type fails to initialize before Main's body runs. The flag settings are
        /// compared only against the exact string "1".
        /// </summary>
        public static string DC = ConfigurationManager.AppSettings["DC"].ToString();
        public static string Domain = ConfigurationManager.AppSettings["Domain"].ToString();
        public static string Logging = ConfigurationManager.AppSettings["Logging"].ToString();
        public static string LoggingPath = ConfigurationManager.AppSettings["LoggingPath"].ToString();
        /// <summary>
        /// When both are empty, the first AD search uses the process's own credentials. Otherwise
        /// this pair is used there and for the authenticated XML load, while the group helpers bind
        /// without them.
        /// </summary>
        public static string username = ConfigurationManager.AppSettings["Username"].ToString();
        public static string password = ConfigurationManager.AppSettings["Password"].ToString();
        public static string DisplayErrors = ConfigurationManager.AppSettings["DisplayErrors"].ToString();
        public static string XMLPathAuthentication = ConfigurationManager.AppSettings["XMLPathAuthentication"].ToString();
        /// <summary>
        /// "1" makes MapPrinters poll for the AD site once per second, with no limit, before any
        /// lookup.
        /// </summary>
        public static string WaitForSite = ConfigurationManager.AppSettings["WaitForSite"].ToString();
        /// <summary>
        /// "1" removes the non-local printers before the policy is applied, provided the XML
        /// loaded.
        /// </summary>
        public static string DeleteNetworkPrinters = ConfigurationManager.AppSettings["DeleteNetworkPrinters"].ToString();

        /// <summary>
        /// Scratch values overwritten by each IP range or name filter; they carry the latest
        /// filter's values into log lines.
        /// </summary>
        public static string ipmin = "";
        public static string ipmax = "";
        public static string filtername = "";
        /// <summary>
        /// Expanded in Main before ValidateLicense, which looks for the licence in this folder's
        /// "printer mapper" subfolder. The default printers.xml load uses the same subfolder.
        /// </summary>
        public static string programfilespath = "%ProgramFiles(x86)%";

        /// <summary>
        /// Retry counter for ProcessPrinter's add loop, reset to zero before each printer.
        /// </summary>
        public static int count = 0;

        public static bool IsAvailable = false;
        /// <summary>
        /// Ends the inner site-wait loop once a site with a non-empty name is seen.
        /// </summary>
        public static bool SiteAvailable = false;
        /// <summary>
        /// Set true after a single pass, so the outer loop body runs once per MapPrinters call.
        /// </summary>
        public static bool NetworkFullyAvailable = false;

        /// <summary>
        /// Running value of FilterCollection. Because it is static, a nested FilterCollection call
        /// resets and overwrites it, and the outer scan continues from whatever the nested call
        /// returned.
        /// </summary>
        public static bool result = false;

        /// <summary>
        /// Created at the start of MapPrinters. Every filter and group helper writes through it, so
        /// calling them earlier would dereference null.
        /// </summary>
        public static LogWriter debug;

        private static void Main()
        {
            // Must run before ValidateLicense, which builds its licence path from the expanded
            // value.
            programfilespath = System.Environment.ExpandEnvironmentVariables(programfilespath);
            System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
            // Mapping runs only after ValidateLicense returns true. On failure the process ends
            // without touching printers and shows a message only when DisplayErrors is "1".
            if (ValidateLicense())
            {
                MapPrinters();
            }
            else
            {
                if (DisplayErrors == "1") { System.Windows.Forms.MessageBox.Show("License missing or not valid", "PrinterMapper"); }
            }
        }

        /// <summary>
        /// Everything the program does behind the licence check: waits for the site, finds the
        /// computer and user in AD, loads the policy file and applies its printers.
        /// </summary>
        public static void MapPrinters()
        {
            // Expanded only when the path holds a % sign; for example, a path built on %TEMP%
            // becomes a concrete folder before the writer is created.
            if (LoggingPath.Contains("%")) { LoggingPath = System.Environment.ExpandEnvironmentVariables(LoggingPath); }

            // Creating the writer here, before the wait loop, is what makes the later LogWrite
            // calls in this method and in the filters usable.
            debug = new LogWriter("\r\nPrinterMapper Started", LoggingPath);

            // When WaitForSite is anything other than "1", the loop body only sets
            // NetworkFullyAvailable and falls through, so no waiting happens.
            while (NetworkFullyAvailable != true)
            {
                if (WaitForSite == "1")
                {
                    if (Logging == "1") { debug.LogWrite("Waiting for AD", LoggingPath); }
                    while (SiteAvailable != true)
                    {
                        try
                        {
                            // GetComputerSite throws while no domain site can be determined. The
                            // catch logs, sleeps one second and tries again, so the program blocks
                            // here until a site is returned.
                            site = ActiveDirectorySite.GetComputerSite();
                            if (site.Name != "")
                            {
                                SiteAvailable = true;
                                if (Logging == "1") { debug.LogWrite("AD Available", LoggingPath); }
                            }
                        }
                        catch
                        {
                            if (Logging == "1") { debug.LogWrite("Waiting for Site", LoggingPath); }
                            Thread.Sleep(1000);
                        }
                    }
                }
                NetworkFullyAvailable = true;
            }

            PrincipalContext context;

            try
            {
                // The integrated-credential context needs both settings empty. Setting only one of
                // them still takes the explicit-credential branch, with the other passed as empty.
                if (username == "" && password == "")
                {
                    context = new PrincipalContext(ContextType.Domain, PrinterMapper.DC, PrinterMapper.Domain);
                }
                else
                {
                    context = new PrincipalContext(ContextType.Domain, PrinterMapper.DC, PrinterMapper.Domain, username, password);
                }

                // Query by example: only Name is set, so the search returns computer objects whose
                // name equals this machine's NetBIOS name. If several match, the DN of the last
                // one is kept.
                var principal = new ComputerPrincipal(context)
                {
                    Name = Environment.MachineName
                };

                var searcher = new PrincipalSearcher(principal);

                foreach (var result in searcher.FindAll())
                {
                    PrinterMapper.distinguishedName = result.DistinguishedName;

                    if (Logging == "1") { debug.LogWrite("distinguished name: " + PrinterMapper.distinguishedName, LoggingPath); }
                    // GetHostEntry with an empty string resolves the local host, so this logs the
                    // machine's DNS name, the same value FilterComputer compares for type "DNS".
                    if (Logging == "1") { debug.LogWrite("DNS Name: " + System.Net.Dns.GetHostEntry("").HostName, LoggingPath); }
                }

                // The same query-by-example pattern for the logged-on user; if several objects
                // match, the last DN wins.
                var principal2 = new UserPrincipal(context)
                {
                    Name = Environment.UserName
                };

                // userdistinguishedName drives the userContext OU filters and stays empty if
                // the user is not found.
                var searcherusr = new PrincipalSearcher(principal2);

                foreach (var result in searcherusr.FindAll())
                {
                    PrinterMapper.userdistinguishedName = result.DistinguishedName;

                    if (Logging == "1") { debug.LogWrite("User distinguished name: " + PrinterMapper.userdistinguishedName, LoggingPath); }
                }
            }
            catch
            {
                // Any failure in the AD lookups, including a bad DC or Domain setting, ends up
                // here, and Exit(0) stops the process with exit code 0, so nothing is mapped. If
                // showing the message or logging throws first, the inner catch logs and the run
                // continues with whatever names were found.
                try
                {
                    if (DisplayErrors == "1") { System.Windows.Forms.MessageBox.Show("Error with DC/Domain setting", "PrinterMapper"); }
                    if (Logging == "1") { debug.LogWrite("Error with DC/Domain Setting: ", LoggingPath); }
                    if (Logging == "1") { debug.LogWrite("Error with DC/Domain Setting: ", LoggingPath); }
                    System.Environment.Exit(0);
                }
                catch (Exception e) { if (Logging == "1") { debug.LogWrite("Error with DC/Domain Setting: ", LoggingPath); } }
            }

            XmlDocument doc = new XmlDocument();

            try
            {
                // The authenticated branch reads xmlpath through an XmlReader whose resolver
                // carries the configured username and password, so a location that needs those
                // credentials can be opened, and DTDs are ignored. Errors here, including a
                // missing xmlpath key, go to the outer catch, which reports them but does not stop
                // the run.
                if (XMLPathAuthentication == "1")
                {
                    string xmlDocument = ConfigurationManager.AppSettings["xmlpath"].ToString();
                    var xmlResolver = new XmlUrlResolver();
                    xmlResolver.Credentials = new NetworkCredential(username, password);
                    var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = xmlResolver };
                    using (var reader = XmlReader.Create(xmlDocument, settings)) { doc.Load(reader); }
                }
                else
                {
                    string xmlDocument = ConfigurationManager.AppSettings["xmlpath"].ToString();
                    doc.XmlResolver = null;
                    // The literal value "printers.xml" means the default file in the program
                    // folder; any other value is handed to Load as given, as a path or URI.
                    if (xmlDocument == "printers.xml")
                    {
                        // If the load fails, the error is only logged and doc stays empty. The
                        // loops below then find no printers and nothing is mapped or deleted.
                        try { doc.Load(programfilespath + "\\printer mapper\\" + xmlDocument); }
                        catch (Exception e) { if (Logging == "1") { debug.LogWrite("Error in XML Path - " + e.ToString(), LoggingPath); } }
                    }
                    else
                    {
                        try { doc.Load(xmlDocument); }
                        catch (Exception e) { if (Logging == "1") { debug.LogWrite("Error in XML Path - " + e.ToString(), LoggingPath); } }
                    }
                }
            }
            catch (Exception e)
            {
                // After a failed load doc has no root element, so the deletion step and both entry
                // loops below find nothing to act on.
                try
                {
                    if (DisplayErrors == "1") { System.Windows.Forms.MessageBox.Show("Error in XML Path -" + e.ToString(),"PrinterMapper"); }
                    if (Logging == "1") { debug.LogWrite("Error in XML Path", LoggingPath); }
                }
                catch
                {
                    if (Logging == "1") { debug.LogWrite("Error in XML Path", LoggingPath); }
                }
            }

            // Runs before the policy is applied, so every non-local printer is removed first
            // and only the printers the XML grants come back. A policy file that did not load
            // leaves the network printers in place.
            if (DeleteNetworkPrinters == "1" && doc.DocumentElement != null) { DeletePrinters(); }

            // The XPath "Printers", relative to the document node, selects the root element only
            // when it is named exactly Printers. This list therefore holds zero or one node, and
            // any other root name maps nothing.
            var root = doc.SelectNodes("Printers");

            foreach (var printers in root)
            {
                // Shared entries are handled in this first pass, and local entries in a second
                // pass over the same root.
                XmlNodeList nodelist = ((XmlNode)printers).SelectNodes("SharedPrinter");

                if (nodelist != null)
                {
                    if (Logging == "1") { debug.LogWrite("Traversing XML Shared Printers", LoggingPath); }
                    foreach (XmlNode printer in nodelist)
                    {
                        // Each SharedPrinter needs a Properties child with path, default and
                        // action attributes. A missing one throws a NullReferenceException that
                        // nothing in MapPrinters catches, which ends the run at that entry.
                        printQueue = printer["Properties"].Attributes["path"].InnerText;
                        printQueueDefault = printer["Properties"].Attributes["default"].InnerText;
                        action = printer["Properties"].Attributes["action"].InnerText;

                        if (Logging == "1") { debug.LogWrite("Found printer " + printQueue + " with action " + action, LoggingPath); }

                        // Filters count only when they are the entry's last child node. An XML
                        // comment placed after Filters, or Filters placed before Properties, makes
                        // the entry be processed as unfiltered.
                        if (printer.LastChild.Name == "Filters")
                        {
                            if (Logging == "1") { debug.LogWrite("Printer has item level targetting", LoggingPath); }

                            // The Filters element itself is passed in, so its children are the
                            // top-level terms of the AND/OR scan.
                            if (FilterCollection(printer.LastChild))
                            {
                                ProcessPrinter();
                            }
                        }
                        else
                        {
                            if (Logging == "1") { debug.LogWrite("There are no filter actions proceeding directly", LoggingPath); }
                            ProcessPrinter();
                        }
                    }
                }
            }

            // Local entries can only be deleted. Their filters are tested one by one, and any
            // matching FilterIpRange, FilterComputer or FilterOrgUnit with action "D" deletes,
            // ignoring the bool attribute. Other filter kinds are skipped, and a second match
            // repeats the delete on an already removed printer, which then returns false.
            foreach (var printers in root)
            {
                XmlNodeList nodelist = ((XmlNode)printers).SelectNodes("LocalPrinter");

                foreach (XmlNode printer in nodelist)
                {
                    // Local entries use the name attribute as the WMI printer name; default is
                    // read but plays no part in this pass.
                    printQueue = printer["Properties"].Attributes["name"].InnerText;
                    printQueueDefault = printer["Properties"].Attributes["default"].InnerText;
                    action = printer["Properties"].Attributes["action"].InnerText;

                    if (printer.LastChild.Name == "Filters")
                    {
                        // Each child element of a Filters node is one independent test here,
                        // unlike the combined scan used for shared entries.
                        foreach (var filteritems in printer.SelectNodes("Filters"))
                        {
                            foreach (XmlNode filterOrg in ((XmlNode)filteritems))
                            {
                                if (filterOrg.LocalName == "FilterIpRange")
                                {
                                    ipmin = filterOrg.Attributes["min"].InnerText;
                                    ipmax = filterOrg.Attributes["max"].InnerText;
                                    if (IPAddressRange.Parse(ipmin + " - " + ipmax).Contains(IPAddress.Parse(GetLocalIPAddress())))
                                    {
                                        if (action == "D")
                                        {
                                            DeleteLocalPrinter(printQueue);
                                        }
                                    }
                                }

                                if (filterOrg.LocalName == "FilterComputer")
                                {
                                    filtername = filterOrg.Attributes["name"].InnerText;

                                    // A name with * is matched as a case-sensitive regex built by
                                    // WildCardToRegular; a name without one must equal MachineName
                                    // exactly.
                                    if (filtername.Contains("*"))
                                    {
                                        if (Regex.IsMatch(Environment.MachineName, WildCardToRegular(filtername)))
                                        {
                                            if (action == "D")
                                            {
                                                DeleteLocalPrinter(printQueue);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        if (filterOrg.Attributes["name"].InnerText == Environment.MachineName)
                                        {
                                            if (action == "D")
                                            {
                                                DeleteLocalPrinter(printQueue);
                                            }
                                        }
                                    }
                                }

                                if (filterOrg.LocalName == "FilterOrgUnit")
                                {
                                    // Unlike FilterOrgUnit, this pass checks only the computer's
                                    // DN and never the user's.
                                    directMember = filterOrg.Attributes["directMember"].InnerText;

                                    // The tests here are case-sensitive. Like FilterOrgUnit,
                                    // directMember "1" compares against the parent container.
                                    if ((filterOrg.Attributes["name"].InnerText == truncateStringAfterChar(distinguishedName, ',') && directMember == "1") || (distinguishedName.Contains(filterOrg.Attributes["name"].InnerText) && directMember == "0"))
                                    {
                                        if (action == "D")
                                        {
                                            DeleteLocalPrinter(printQueue);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // An entry without a trailing Filters element is deleted unconditionally
                        // when its action is "D".
                        if (action == "D")
                        {
                            DeleteLocalPrinter(printQueue);
                        }
                    }
                }
            }
        }
       
        /// <summary>
        /// Scans the child terms left to right, each marked bool AND or OR. When reached, an OR
        /// term is always evaluated and an AND term only while the result is true, and evaluation
        /// replaces the result rather than combining with it. Example: A(AND) false, then B(AND) is
        /// skipped, then C(OR) true gives true, the same as (A AND B) OR C.
        /// </summary>
        private static bool FilterCollection(XmlNode filterOrg)
        {
            // An empty collection matches.
            result = true;
            if (filterOrg.HasChildNodes)
            {
                // Unknown element names are not evaluated, and the running result passes through
                // them unchanged.
                for (XmlNode node = filterOrg.FirstChild; node != null; node = node.NextSibling)
                {
                    // Every child, and the sibling after it, must carry a bool attribute. An
                    // element without one, or a comment node whose Attributes is null, throws a
                    // NullReferenceException here or in the break test below.
                    if ((node.Attributes["bool"].InnerText == "OR") || (node.Attributes["bool"].InnerText == "AND" && result == true))
                    {
                        if (node.LocalName == "FilterComputer")
                        {
                            result = FilterComputer(node.Attributes["name"].InnerText, node);
                        }

                        else if (node.LocalName == "FilterGroup")
                        {
                            result = FilterGroup(node.Attributes["name"].InnerText, node);
                        }

                        else if (node.LocalName == "FilterOrgUnit")
                        {
                            result = FilterOrgUnit(node.Attributes["name"].InnerText, node);
                        }

                        else if (node.LocalName == "FilterCollection")
                        {
                            // The recursive call resets the static result to true and overwrites
                            // it; assigning its return value back keeps the outer scan consistent.
                            result = FilterCollection(node);
                        }

                        else if (node.LocalName == "FilterSite")
                        {
                            result = FilterSite(node.Attributes["name"].InnerText, node);
                        }
                        else if (node.LocalName == "FilterUser")
                        {
                            result = FilterUser(node.Attributes["name"].InnerText, node);
                        }
                        else if (node.LocalName == "FilterIpRange")
                        {
                            result = FilterIPRange(node.Attributes["min"].InnerText, node);
                        }
                    }

                    // Example: A(OR) true followed by B(OR) stops here with true, so B is never
                    // evaluated and any AD lookup it needs is skipped. A false result before an OR
                    // sibling does not stop the scan.
                    if ((node.NextSibling == null) || (node.NextSibling.Attributes["bool"].InnerText == "OR" && result == true))
                    {
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the text after the first pivot, or the input unchanged when there is none.
        /// Example: "CN=PC1,OU=Lab,DC=corp,DC=local" with ',' gives "OU=Lab,DC=corp,DC=local", the
        /// parent container used by the directMember "1" tests. An empty DN gives "".
        /// </summary>
        public static string truncateStringAfterChar(string input, char pivot)
        {
            int cut = input.IndexOf(pivot);
            return cut < 0 ? input : input.Substring(cut + 1);
        }

        /// <summary>
        /// A wildcard name is compared against the NetBIOS MachineName whatever its type. An exact
        /// name is compared against the DNS host name when type is "DNS" and against MachineName
        /// otherwise, case-sensitively in both cases. The type attribute is read only for exact
        /// names, so a missing one throws only there.
        /// </summary>
        private static bool FilterComputer(string Filter, XmlNode filterOrg)
        {
            filtername = filterOrg.Attributes["name"].InnerText;

            if (Logging == "1") { debug.LogWrite("Filtering Printer By Computer Name - " + filtername, LoggingPath); }

            if (Filter.Contains("*"))
            {
                if (Regex.IsMatch(Environment.MachineName, WildCardToRegular(Filter)))
                {
                    if (Logging == "1") { debug.LogWrite("PC is a wildcard match- " + System.Environment.MachineName + " - " + printQueue, LoggingPath); }
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                if (filterOrg.Attributes["type"].InnerText == "DNS")
                {
                    if (filterOrg.Attributes["name"].InnerText == System.Net.Dns.GetHostEntry("").HostName)
                    {
                        return true;
                    }
                }
                else
                {
                    if (filterOrg.Attributes["name"].InnerText == Environment.MachineName)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private static bool FilterUser(string Filter, XmlNode filterOrg)
        {
            filtername = filterOrg.Attributes["name"].InnerText;

            if (Logging == "1") { debug.LogWrite("Filtering Printer By UserName - " + filtername, LoggingPath); }

            if (Filter.Contains("*"))
            {
                if (Regex.IsMatch(Environment.UserName, WildCardToRegular(Filter)))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                if (filterOrg.Attributes["name"].InnerText == Environment.UserDomainName + "\\" + Environment.UserName)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// userContext "1" checks the logged-on user's token groups, and any other value checks the
        /// computer's. The attribute is required. Errors on the user side are not caught here,
        /// while errors on the computer side are logged and read as no match.
        /// </summary>
        private static bool FilterGroup(string Filter, XmlNode filterOrg)
        {
            filtername = filterOrg.Attributes["name"].InnerText;

            if (Logging == "1") { debug.LogWrite("Filtering Printer By Group - " + filtername, LoggingPath); }

            if (filterOrg.Attributes["userContext"].InnerText == "1")
            {
                if (IsUserInSecurityGroup(System.Environment.UserName, Filter))
                {
                    if (Logging == "1") { debug.LogWrite("Match User in Security Group - " + printQueue, LoggingPath); }
                    return true;
                }
                else
                {
                    if (Logging == "1") { debug.LogWrite("No Match User in Security Group - " + printQueue, LoggingPath); }
                    return false;
                }
            }
            else
            {
                if (IsComputerInSecurityGroup(Environment.MachineName, Filter))
                {
                    if (Logging == "1") { debug.LogWrite("Match Computer in Security Group - " + printQueue, LoggingPath); }
                    return true;
                }
                else
                {
                    if (Logging == "1") { debug.LogWrite("No Match Computer in Security Group - " + printQueue, LoggingPath); }
                    return false;
                }
            }
        }

        /// <summary>
        /// The range comes from the node's min and max attributes, and GetLocalIPAddress supplies
        /// the first IPv4 address of this host; parse errors and a missing IPv4 address propagate
        /// to the caller.
        /// </summary>
        private static bool FilterIPRange(string Filter, XmlNode filterOrg)
        {
            ipmin = filterOrg.Attributes["min"].InnerText;
            ipmax = filterOrg.Attributes["max"].InnerText;

            if (Logging == "1") { debug.LogWrite("Filtering by IP range - " + ipmin + " - " + ipmax, LoggingPath); }

            if (IPAddressRange.Parse(ipmin + " - " + ipmax).Contains(IPAddress.Parse(GetLocalIPAddress())))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Case-insensitive, unlike the LocalPrinter pass. The computer DN is tested first, and a
        /// match returns true even when userContext is "1"; the user DN is tried only when
        /// userContext is "1". Example: name "OU=Lab" with directMember "0" matches a DN containing
        /// "OU=Lab," and also one containing "OU=Labs", since the test is a substring match.
        /// </summary>
        private static bool FilterOrgUnit(string Filter, XmlNode filterOrg)
        {
            directMember = filterOrg.Attributes["directMember"].InnerText;

            if (Logging == "1") { debug.LogWrite("Filtering Printer By OU - Direct Member=" + filterOrg.Attributes["directMember"].InnerText, LoggingPath); }

            if ((filterOrg.Attributes["name"].InnerText.ToUpper() == truncateStringAfterChar(distinguishedName, ',').ToUpper() && directMember == "1") || (distinguishedName.ToUpper().Contains(filterOrg.Attributes["name"].InnerText.ToUpper()) && directMember == "0"))
            {
                if (Logging == "1") { debug.LogWrite("Computer is a member of OU - " + filterOrg.Attributes["name"].InnerText, LoggingPath); }
                return true;
            }
            else { 
                // The userContext attribute is read only when the computer test failed, so a
                // missing attribute throws only in that case.
                if ((filterOrg.Attributes["name"].InnerText.ToUpper() == truncateStringAfterChar(userdistinguishedName, ',').ToUpper() && directMember == "1" && filterOrg.Attributes["userContext"].InnerText == "1") || (userdistinguishedName.ToUpper().Contains(filterOrg.Attributes["name"].InnerText.ToUpper()) && directMember == "0" && filterOrg.Attributes["userContext"].InnerText == "1"))
                {
                    if (Logging == "1") { debug.LogWrite("User is a member of OU - " + filterOrg.Attributes["name"].InnerText, LoggingPath); }
                    return true;
                }
            }
            if (Logging == "1")
            {
                // Any userContext other than "0" is logged as the user case, even when no user
                // test could match.
                if (filterOrg.Attributes["userContext"].InnerText == "0")
                {
                    debug.LogWrite("Computer is NOT a member of OU - " + filterOrg.Attributes["name"].InnerText, LoggingPath);
                }
                else
                {
                    debug.LogWrite("User is NOT a member of OU - " + filterOrg.Attributes["name"].InnerText, LoggingPath);
                }
            }
            return false;
        }

        /// <summary>
        /// Asks AD for the site on every call instead of reusing the site field, so it works when
        /// WaitForSite is off. A lookup failure is logged and counts as no match, and the name
        /// comparison is exact and case-sensitive.
        /// </summary>
        private static bool FilterSite(string Filter, XmlNode filterOrg)
        {
            filtername = filterOrg.Attributes["name"].InnerText;

            if (Logging == "1") { debug.LogWrite("Filtering Printer By Site - " + filtername, LoggingPath); }
            try
            {
                if (ActiveDirectorySite.GetComputerSite().Name == filtername)
                {
                    return true;
                }
            }
            catch
            {
                if (Logging == "1") { debug.LogWrite("Failed to get AD Site", LoggingPath); }
            }
            return false;
        }

        /// <summary>
        /// Escapes every regex metacharacter, turns each escaped * back into .*, and anchors both
        /// ends. Example: "PC-*" becomes ^PC-.*$, which matches "PC-01" but not "XPC-01"; a ? or a
        /// dot in the filter stays literal.
        /// </summary>
        private static string WildCardToRegular(string value)
        {
            return "^" + Regex.Escape(value).Replace(@"\*", ".*") + "$";
        }

        /// <summary>
        /// Returns the first IPv4 address in the host's DNS address list, so on a machine with
        /// several adapters the range filters test only that one. With no IPv4 address it throws.
        /// </summary>
        public static string GetLocalIPAddress()
        {
            foreach (IPAddress ip in System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName()).AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    return ip.ToString();
                }
            }
            throw new Exception("No network adapters with an IPv4 address in the system!");
        }

        static void OnNetworkAvailabilityChanged(object sender, System.Net.NetworkInformation.NetworkAvailabilityEventArgs e)
        {
            if (e.IsAvailable)
            {
                IsAvailable = true;
            }
            else
            {
                IsAvailable = false;
            }
        }

        /// <summary>
        /// Checks if the specified user is a member of the security group
        /// </summary>
        /// <param name="user">The user to check</param>
        /// <param name="group">The group to check</param>
        /// <returns>True if the user is a member of the group, false otherwise</returns>
        public static bool IsUserInSecurityGroup(string user, string group)
        {
            return IsUserInGroup(user, group, "tokenGroups");
        }

        /// <summary>
        /// Checks if the specified computer is a member of the security group
        /// </summary>
        /// <param name="group">The group to check</param>
        /// <returns>True if the computer is a member of the group, false otherwise</returns>
        public static bool IsComputerInSecurityGroup(string computer, string group)
        {
            return IsComputerInGroup(computer, group, "tokenGroups");
        }

        /// <summary>
        /// Checks if the specified user is a member of every group, even deeply nested
        /// global and universal groups (no domain local groups, as these are not in the token)
        /// </summary>
        /// <param name="user">The user to check</param>
        /// <param name="group">The group to check</param>
        /// <returns>True if the user is a member of the group, false otherwise</returns>
        public static bool IsUserInAllGroup(string user, string group)
        {
            return IsUserInGroup(user, group, "tokenGroupsGlobalAndUniversal");
        }

        /// <summary>
        /// Checks if the specified computer is a member of every group, even deeply nested
        /// </summary>
        /// <param name="group">The group to check</param>
        /// <returns>True if the computer is a member of the group, false otherwise</returns>
        public static bool IsComputerInAllGroup(string computer, string group)
        {
            return IsComputerInGroup(computer, group, "tokenGroupsGlobalAndUniversal");
        }

        /// <summary>
        /// Checks if the specified user is a member of the group
        /// </summary>
        /// <param name="user">The user to check</param>
        /// <param name="group">The group to check</param>
        /// <param name="groupType">If only token groups (security groups) should be checked or all groups (domain, universal and local groups)</param>
        /// <returns>True if the user is a member of the group, false otherwise</returns>
        private static bool IsUserInGroup(string user, string group, string groupType)
        {
            // Membership is decided by SID. The user's token group SIDs are fetched first, then
            // the group is looked up by sAMAccountName and its SID searched for in that list. An
            // unknown user gives an empty list, an unknown group returns false, and exceptions
            // pass to the caller.
            List<SecurityIdentifier> groups = GetUserGroupIds(user, groupType);

            using (var context = new PrincipalContext(ContextType.Domain, PrinterMapper.DC, PrinterMapper.Domain))
            using (var grp = GroupPrincipal.FindByIdentity(context, IdentityType.SamAccountName, group))
            {
                if (grp == null)
                {
                    return false;
                }

                return groups.Contains(grp.Sid);
            }
        }

        /// <summary>
        /// Checks if the specified computer is a member of the group
        /// </summary>
        /// <param name="group">The group to check</param>
        /// <param name="groupType">If only token groups (security groups) should be checked or all groups (domain, universal and local groups)</param>
        /// <returns>True if the computer is a member of the group, false otherwise</returns>
        private static bool IsComputerInGroup(string computer, string group, string groupType)
        {
            // Same SID comparison for the computer. GetComputerGroupIds returns null after its own
            // failure, so Contains then throws; this catch logs that and returns false, and its
            // log write ignores the Logging flag.
            try
            {
                List<SecurityIdentifier> groups = GetComputerGroupIds(computer, groupType);

                using (var context = new PrincipalContext(ContextType.Domain, PrinterMapper.DC, PrinterMapper.Domain))
                using (var grp = GroupPrincipal.FindByIdentity(context, IdentityType.SamAccountName, group))
                {
                    if (grp == null)
                    {
                        return false;
                    }

                    return groups.Contains(grp.Sid);
                }

            }
            catch (Exception exception)
            {
                debug.LogWrite("Exception - " + printQueue + " " + exception.ToString(), LoggingPath);

            }
            return false;
        }

        /// <summary>
        /// Gets the group IDs for the specified user
        /// </summary>
        /// <param name="user">The user</param>
        /// <param name="groupType">The group type to check (security only or all groups)</param>
        /// <returns>A list of group SIDs</returns>
        private static List<SecurityIdentifier> GetUserGroupIds(string user, string groupType)
        {
            // An unknown user yields an empty list, which makes every group test false.
            using (var context = new PrincipalContext(ContextType.Domain, PrinterMapper.DC, PrinterMapper.Domain))
            using (var userPrincipal = UserPrincipal.FindByIdentity(context, IdentityType.SamAccountName, user))
            {
                if (userPrincipal == null)
                {
                    return new List<SecurityIdentifier>();
                }

                var de = userPrincipal.GetUnderlyingObject() as DirectoryEntry;
                // tokenGroups and tokenGroupsGlobalAndUniversal are constructed attributes that AD
                // computes only on request, so the cache is refreshed for that one name before it
                // is read.
                de.RefreshCache(new[] { groupType });

                // Each value is a binary SID, and offset 0 converts the byte array from its start.
                return (from byte[] sid in de.Properties[groupType] let identifier = new SecurityIdentifier(sid, 0) select identifier).ToList();
            }
        }

        /// <summary>
        /// Gets the group IDs for the specified computer
        /// </summary>
        /// <param name="computer">The computer</param>
        /// <param name="groupType">The group type to check (security only or all groups)</param>
        /// <returns>A list of group SIDs</returns>
        private static List<SecurityIdentifier> GetComputerGroupIds(string computer, string groupType)
        {
            using (var context = new PrincipalContext(ContextType.Domain, PrinterMapper.DC, PrinterMapper.Domain))
            {
                try
                {
                    // The computer is found by Name, the same property MapPrinters searched with.
                    using (var computerPrincipal = ComputerPrincipal.FindByIdentity(context, IdentityType.Name, computer))
                    {
                        if (computerPrincipal == null)
                        {
                            return new List<SecurityIdentifier>();
                        }

                        var de = computerPrincipal.GetUnderlyingObject() as DirectoryEntry;
                        de.RefreshCache(new[] { groupType });

                        return (from byte[] sid in de.Properties[groupType] let identifier = new SecurityIdentifier(sid, 0) select identifier).ToList();
                    }
                }
                catch (Exception exception)
                {
                    debug.LogWrite("Exception GetCompGroupID - " + exception.ToString(), LoggingPath);

                }
                // Reached only after an exception, so callers get null here rather than an empty
                // list.
                return null;
            }
        }

        #region shared printer processing
        /// <summary>
        /// Works on the static printQueue, printQueueDefault and action set by MapPrinters just
        /// before the call. Any action other than "D" adds the connection.
        /// </summary>
        public static void ProcessPrinter()
        {
            if (action != "D") //add printer/ ignore computer or user action = "A" = "assign" on GPP
            {
              if (Logging == "1") { debug.LogWrite("Adding Printer - " + printQueue, LoggingPath); }

                AddPrinter(printQueue); //shared Printer

                count = 0;
                // AddPrinter reports only whether the WMI call threw, so existence is checked
                // afterwards. Trace: count runs from 0 to 5, giving at most six retries two
                // seconds apart, about twelve seconds for an unreachable queue. The "Added" line
                // below is logged whether or not the last check succeeded.
                while (CheckPrinterExists(printQueue) != true && count < 6)
                {
                   if (Logging == "1") { debug.LogWrite("Failed to Add Printer - " + printQueue + " - retrying in 2 seconds - is printer path correct?", LoggingPath); }
                    AddPrinter(printQueue); //shared Printer
                    Thread.Sleep(2000);
                    count++;
                }

                if (Logging == "1") { debug.LogWrite("Added Printer - " + printQueue, LoggingPath); }
                
                if (printQueueDefault == "1") //set default
                {
                    if (SetDefaultPrinter(printQueue))
                    {
                        if (Logging == "1") { debug.LogWrite("Setting printer - " + printQueue + " as default", LoggingPath); }
                    }
                    else
                    {
                        if (Logging == "1") { debug.LogWrite("Failed: Setting printer - " + printQueue + " as default", LoggingPath); }
                    }
                    // A second default-setting call; any exception it raises is discarded.
                    try { myPrinters.SetDefaultPrinter(printQueue); }
                    catch { }
                }
            }
            else //delete
            {
                if (Logging == "1") { debug.LogWrite("Deleting Printer - " + printQueue, LoggingPath); }

                // Removes only a connection whose name equals printQueue. The return value is not
                // checked, so the "Deleted" line is logged even when nothing matched.
                DeletePrinter(printQueue); //shared Printer
                
                if (Logging == "1") { debug.LogWrite("Deleted Printer - " + printQueue, LoggingPath); }
              
            }
        }
        #endregion

        #region printer class
        /* PRINTER OPERATIONS CLASS */

        /// <summary>
        /// This method adds a printer
        /// </summary>
        /// <param name="sPrinterName">Name of printer to be added</param>
        public static bool AddPrinter(string sPrinterName)
        {
            try
            {
                //Creates a scope of the actual machine
                ManagementScope oMs = new ManagementScope(ManagementPath.DefaultPath);
                //Connects to the machine
                oMs.Connect();
                //Creates the arguements for printer
                ManagementClass oMc = new ManagementClass(new ManagementPath("Win32_Printer"), null);
                ManagementBaseObject inPar = oMc.GetMethodParameters("AddPrinterConnection");
                //Sets the values to the arguements
                inPar.SetPropertyValue("Name", sPrinterName); //Network Printer server/printername
                //Executes the defined Method
                oMc.InvokeMethod("AddPrinterConnection", inPar, null);
                return true;
            }
            /*Eats the exception if the printer name already exists*/
            catch 
            {
                return false;
            }
        }

        /// <summary>
        /// This method deletes a printer
        /// </summary>
        /// <param name="sPrinterName">Name of printer to be deleted</param>
        public static bool DeletePrinter(string sPrinterName)
        {
            //Creates a scope of the current machine
            ManagementScope oManagementScope = new ManagementScope(ManagementPath.DefaultPath);
            //Connects to the machine
            oManagementScope.Connect();
            //Creates an object, sets the scope, sets the query string and puts the scope and the query string in the query
            SelectQuery oSelectQuery = new SelectQuery()
            {
                QueryString = "SELECT * FROM Win32_Printer WHERE Name = '"
                    + sPrinterName.Replace(@"\", @"\\").Replace("'", @"\'") + "'"
            };

            ManagementObjectSearcher oObjectSearcher = new ManagementObjectSearcher(oManagementScope, oSelectQuery);

            //Executes the query
            ManagementObjectCollection oObjectCollection = oObjectSearcher.Get();

            if (oObjectCollection.Count != 0)
            {
                //Loop through the printers returned and deletes them
                foreach (ManagementObject oItem in oObjectCollection)
                {
                    try
                    {
                        oItem.Delete();
                        return true;
                    }
                    catch
                    { }
                }
            }
            return false;
        }

        ///<summary>
        ///Deletes ALL the remote Printers
        ///</summary>
        public static void DeletePrinters()
        {

            //Creates a scope of the current machine
            ManagementScope oManagementScope = new ManagementScope(ManagementPath.DefaultPath);
            //Connects to the machine
            oManagementScope.Connect();
            //Creates an object, sets the scope, sets the query string and puts the scope and the query string in the query
            SelectQuery oSelectQuery = new SelectQuery()
            {
                QueryString = "Select * From Win32_Printer Where Local = FALSE"
            };
            ManagementObjectSearcher oObjectSearcher = new ManagementObjectSearcher(oManagementScope, oSelectQuery);

            //Executes the query
            ManagementObjectCollection oObjectCollection = oObjectSearcher.Get();

            if (oObjectCollection.Count != 0)
            {
                //Loop through the printers returned and deletes them
                foreach (ManagementObject oItem in oObjectCollection)
                {
                    try
                    {
                        oItem.Delete();
                    }
                    catch
                    { }
                }
            }
        }

        /// <summary>
        /// This method checks whether a printer exists
        /// </summary>
        /// <param name="sPrinterName">Name of printer to be checked</param>
        public static bool CheckPrinterExists(string sPrinterName)
        {
            //Creates a scope of the current machine
            ManagementScope oManagementScope = new ManagementScope(ManagementPath.DefaultPath);
            //Connects to the machine
            oManagementScope.Connect();
            //Creates an object, sets the scope, sets the query string and puts the scope and the query string in the query
            SelectQuery oSelectQuery = new SelectQuery()
            {
                QueryString = "SELECT * FROM Win32_Printer WHERE Name = '"
                    + sPrinterName.Replace(@"\", @"\\").Replace("'", @"\'") + "'"
            };

            ManagementObjectSearcher oObjectSearcher = new ManagementObjectSearcher(oManagementScope, oSelectQuery);

            //Executes the query
            ManagementObjectCollection oObjectCollection = oObjectSearcher.Get();

            if (oObjectCollection.Count != 0)
            {
                //Loop through the printers returned and get match
                foreach (ManagementObject oItem in oObjectCollection)
                {
                    try
                    {
                        return true;
                    }
                    catch
                    { }
                }
            }
            return false;
        }

        /// <summary>
        /// This method deletes a local printer from the system using WMI.
        /// </summary>
        /// <param name="sPrinterName">Name of printer to be deleted</param>
        public static bool DeleteLocalPrinter(string sPrinterName)
        {
            //Creates a scope of the current machine
            ManagementScope oManagementScope = new ManagementScope(ManagementPath.DefaultPath);
            //Connects to the machine
            oManagementScope.Connect();
            //Creates an object, sets the scope, sets the query string and puts the scope and the query string in the query
            SelectQuery oSelectQuery = new SelectQuery()
            {
                QueryString = "SELECT * FROM Win32_Printer WHERE Name = '"
                    + sPrinterName.Replace(@"\", @"\\").Replace("'", @"\'") + "'"
            };

            ManagementObjectSearcher oObjectSearcher = new ManagementObjectSearcher(oManagementScope, oSelectQuery);

            //Executes the query
            ManagementObjectCollection oObjectCollection = oObjectSearcher.Get();

            if (oObjectCollection.Count != 0)
            {
                //Loop through the printers returned and get match
                foreach (ManagementObject oItem in oObjectCollection)
                {
                    try
                    {
                        oItem.Delete();
                        return true;
                    }
                    catch
                    { }
                }
            }
            return false;
        }

        /// <summary>
        /// Looks for the licence in the expanded programfilespath folder first, then at a fixed
        /// second path; with neither file present the licence is invalid. The expiry date is
        /// checked only for Trial licences, the signature against publicKey for every licence, and
        /// any reported failure makes the result false.
        /// </summary>
        public static bool ValidateLicense()
        {
            Boolean isValid = true;
            if (System.IO.File.Exists(programfilespath + "\\printer mapper\\license.lic"))
            {
                var license = License.Load(System.IO.File.ReadAllText(programfilespath + "\\printer mapper\\license.lic", System.Text.Encoding.UTF8));
                var validationFailures = license
                    .Validate()
                    .ExpirationDate()
                    .When(lic => lic.Type == LicenseType.Trial)
                    .And()
                    .Signature(publicKey)
                    .AssertValidLicense().ToList();

                if (validationFailures.Any())
                {
                    isValid = false;
                }
            }
            else if(System.IO.File.Exists("c:\\progra~1\\printer mapper\\license.lic"))
            {
                var license = License.Load(System.IO.File.ReadAllText("c:\\progra~1\\printer mapper\\license.lic", System.Text.Encoding.UTF8));
                var validationFailures = license
                    .Validate()
                    .ExpirationDate()
                    .When(lic => lic.Type == LicenseType.Trial)
                    .And()
                    .Signature(publicKey)
                    .AssertValidLicense().ToList();

                if (validationFailures.Any())
                {
                    isValid = false;
                }
            }
            else
            {
                isValid = false;
            }
              
            return isValid;
        }

        /// <summary>
        /// Invokes Win32_Printer's SetDefaultPrinter on the first row matching the escaped name.
        /// True means the invoke did not throw, and no matching row returns false.
        /// </summary>
        public static bool SetDefaultPrinter(string sPrinterName)
        {
            //Creates a scope of the current machine
            ManagementScope oManagementScope = new ManagementScope(ManagementPath.DefaultPath);
            //Connects to the machine
            oManagementScope.Connect();
            //Creates an object, sets the scope, sets the query string and puts the scope and the query string in the query
            SelectQuery oSelectQuery = new SelectQuery()
            {
                QueryString = "SELECT * FROM Win32_Printer WHERE Name = '"
                    + sPrinterName.Replace(@"\", @"\\").Replace("'", @"\'") + "'"
            };

            ManagementObjectSearcher oObjectSearcher = new ManagementObjectSearcher(oManagementScope, oSelectQuery);
            
            //Executes the query
            ManagementObjectCollection oObjectCollection = oObjectSearcher.Get();

            if (oObjectCollection.Count != 0)
            {
                //Loop through the printers returned and get match
                foreach (ManagementObject oItem in oObjectCollection)
                {
                    try
                    {
                        oItem.InvokeMethod("SetDefaultPrinter", new object[] { sPrinterName });
                        return true;
                    }
                    catch
                    { }
                }
            }
            return false;
        }
        #endregion

    }
}
