// Stand-in for WMI's Win32_Printer (System.Management), which only Windows has. The machine's
// printers are kept in a text file named by PRINTERMAPPER_PRINTERS, one printer a line:
// Name<TAB>Local<TAB>Default, with True or False for the last two.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    internal class Printer
    {
        public string Name;
        public bool Local;
        public bool Default;

        private static string StorePath
        {
            get { return Environment.GetEnvironmentVariable("PRINTERMAPPER_PRINTERS") ?? throw new InvalidOperationException("PRINTERMAPPER_PRINTERS names no printer store"); }
        }

        public static List<Printer> Load()
        {
            if (!File.Exists(StorePath))
            {
                return new List<Printer>();
            }
            return File.ReadAllLines(StorePath).Where(line => line.Trim() != "").Select(line => line.Split('\t'))
                .Select(fields => new Printer { Name = fields[0], Local = bool.Parse(fields[1]), Default = bool.Parse(fields[2]) }).ToList();
        }

        public static void Save(List<Printer> printers)
        {
            File.WriteAllLines(StorePath, printers.Select(p => p.Name + "\t" + p.Local + "\t" + p.Default));
        }

        public static Printer Find(List<Printer> printers, string name)
        {
            return printers.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public static void Change(string name, Action<List<Printer>, Printer> change)
        {
            var printers = Load();
            var printer = Find(printers, name);
            if (printer == null)
            {
                throw new InvalidOperationException("Not found");
            }
            change(printers, printer);
            Save(printers);
        }
    }

    public class ManagementPath
    {
        internal readonly string path;

        public ManagementPath(string path)
        {
            this.path = path;
        }

        public static ManagementPath DefaultPath
        {
            get { return new ManagementPath("\\\\.\\root\\cimv2"); }
        }
    }

    public class ManagementScope
    {
        /// <summary>
        /// The path is ignored: every scope reads the one store that PRINTERMAPPER_PRINTERS names,
        /// whereas WMI connects to the namespace the path gives.
        /// </summary>
        public ManagementScope(ManagementPath path) { }

        /// <summary>Fails, as an unreachable WMI service does, when no printer store is named.</summary>
        public void Connect()
        {
            Printer.Load();
        }
    }

    public class ObjectGetOptions { }

    public class InvokeMethodOptions { }

    public class ManagementBaseObject
    {
        internal readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        public void SetPropertyValue(string propertyName, object propertyValue)
        {
            properties[propertyName] = propertyValue;
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(Printer printer)
        {
            if (printer != null)
            {
                properties["Name"] = printer.Name;
            }
        }

        public void Delete()
        {
            Printer.Change((string)properties["Name"], (printers, printer) => printers.Remove(printer));
        }

        /// <summary>SetDefaultPrinter makes this printer the only default.</summary>
        public object InvokeMethod(string methodName, object[] args)
        {
            if (methodName != "SetDefaultPrinter")
            {
                throw new InvalidOperationException("Invalid method " + methodName);
            }
            // This always reports 0 and only rewrites the store, whereas WMI's SetDefaultPrinter
            // returns the result of the real call.
            Printer.Change((string)properties["Name"], (printers, printer) => printers.ForEach(p => p.Default = p == printer));
            return 0u;
        }
    }

    public class ManagementClass : ManagementObject
    {
        private readonly string className;

        public ManagementClass(ManagementPath path, ObjectGetOptions options) : base(null)
        {
            className = path.path;
        }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            return new ManagementBaseObject();
        }

        /// <summary>
        /// AddPrinterConnection adds a network printer when the name is a queue path \\server\queue
        /// that is not there yet; otherwise the store stays as it is and ReturnValue says why.
        /// </summary>
        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            if (className != "Win32_Printer" || methodName != "AddPrinterConnection")
            {
                throw new InvalidOperationException("Invalid method " + methodName);
            }
            var name = (string)inParameters.properties["Name"];
            var printers = Printer.Load();
            var result = new ManagementBaseObject();
            // Every refusal, whether a malformed path or a queue already in the store, gives this
            // one code, and no server is contacted; WMI's AddPrinterConnection connects to the
            // queue and reports its own result.
            result.SetPropertyValue("ReturnValue", 1801u);
            if (Regex.IsMatch(name, @"^\\\\[^\\]+\\[^\\]+$") && Printer.Find(printers, name) == null)
            {
                printers.Add(new Printer { Name = name });
                Printer.Save(printers);
                result.SetPropertyValue("ReturnValue", 0u);
            }
            return result;
        }
    }

    public class SelectQuery
    {
        public string QueryString { get; set; }
    }

    public class ManagementObjectSearcher
    {
        private readonly SelectQuery query;

        /// <summary>
        /// The scope is ignored here, unlike WMI, which runs the query in it.
        /// </summary>
        public ManagementObjectSearcher(ManagementScope scope, SelectQuery query)
        {
            this.query = query;
        }

        /// <summary>
        /// Runs "SELECT * FROM Win32_Printer WHERE Property = value", value a quoted string with \\
        /// and \' escapes, or TRUE or FALSE.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            // Only this single-condition form on Win32_Printer is accepted; other WQL that WMI
            // would run throws here.
            var match = Regex.Match(query.QueryString, @"^\s*SELECT\s+\*\s+FROM\s+Win32_Printer\s+WHERE\s+(\w+)\s*=\s*(?:'((?:[^'\\]|\\.)*)'|(TRUE|FALSE))\s*$", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                throw new InvalidOperationException("Invalid query");
            }
            var property = match.Groups[1].Value;
            var value = match.Groups[2].Success ? Regex.Replace(match.Groups[2].Value, @"\\(.)", "$1") : match.Groups[3].Value;
            Func<Printer, string> field =
                property.Equals("Name", StringComparison.OrdinalIgnoreCase) ? p => p.Name :
                property.Equals("Local", StringComparison.OrdinalIgnoreCase) ? p => p.Local.ToString() :
                property.Equals("Default", StringComparison.OrdinalIgnoreCase) ? (Func<Printer, string>)(p => p.Default.ToString()) :
                throw new InvalidOperationException("Invalid query");
            return new ManagementObjectCollection(Printer.Load().Where(p => string.Equals(field(p), value, StringComparison.OrdinalIgnoreCase)).Select(p => new ManagementObject(p)).ToList());
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public int Count
        {
            get { return objects.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }
    }
}
