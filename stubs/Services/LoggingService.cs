// Stands in for the remote logging WCF service (contract ServiceReference1.ILoggingService, operations
// Construct and Log over BasicHttpBinding). Each store is <data>/logging/<DatabaseName>/, each entry <n>.xml.
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace ServicesStandIn;

/// <summary>
/// Answers the logging SOAP calls: Construct creates a folder for a usable DatabaseName, and Log
/// copies the known fields of its 'o' parameter into an Entry, which Store writes under a lock as
/// the next numbered XML file in that database's folder, returning the number as LogResult.
/// </summary>
internal sealed class LoggingService
{
    private const string ConstructAction = "http://tempuri.org/ILoggingService/Construct";
    private const string LogAction = "http://tempuri.org/ILoggingService/Log";
    private static readonly string[] BaseFields = { "ApplicationCode", "DatabaseName", "Message", "MsgTpe", "Source" };
    private static readonly string[] ExtendedFields = { "Controller", "TransactionGUID" };

    private readonly string root;
    private readonly object gate = new();

    public LoggingService(string root) => this.root = root;

    public Reply Handle(HttpListenerRequest request)
    {
        string action = Soap.Action(request);
        if (action != ConstructAction && action != LogAction)
            return Soap.Fault("s:Client", "The logging stand-in does not handle action '" + action + "'.");
        XElement operation = Soap.Operation(request);
        if (action == ConstructAction)
        {
            string name = Soap.Text(Soap.Child(Soap.Child(operation, "d"), "DatabaseName"));
            // No name (an ILoggingConfig without DatabaseName still constructs): nothing to prepare.
            if (string.IsNullOrEmpty(name)) return Soap.Ok(new XElement(Soap.Tempuri + "ConstructResponse"));
            if (!Soap.IsSafeName(name)) return Soap.Fault("s:Client", "Construct: unusable DatabaseName '" + name + "'.");
            Directory.CreateDirectory(Path.Combine(root, name));
            return Soap.Ok(new XElement(Soap.Tempuri + "ConstructResponse"));
        }

        XElement data = Soap.Child(operation, "o") ?? throw new InvalidDataException("Log has no 'o' parameter.");
        string type = (string)data.Attribute(Soap.Xsi + "type") ?? "";
        bool extended = type.Substring(type.IndexOf(':') + 1) == "ExtendedLoggingDataV1_1";
        var entry = new XElement("Entry");
        foreach (string field in extended ? BaseFields.Concat(ExtendedFields) : BaseFields)
        {
            string value = Soap.Text(Soap.Child(data, field));
            if (value != null) entry.Add(new XElement(field, value));
        }
        string database = (string)entry.Element("DatabaseName");
        if (!Soap.IsSafeName(database)) return Soap.Fault("s:Client", "Log needs a usable DatabaseName.");
        int number = Store(Path.Combine(root, database), entry);
        return Soap.Ok(new XElement(Soap.Tempuri + "LogResponse", new XElement(Soap.Tempuri + "LogResult", number)));
    }

    /// <summary>Writes the entry as the next numbered file in the store; returns its number (the LogID).</summary>
    private int Store(string folder, XElement entry)
    {
        lock (gate)
        {
            Directory.CreateDirectory(folder);
            int last = 0;
            foreach (string file in Directory.GetFiles(folder, "*.xml"))
                if (int.TryParse(Path.GetFileNameWithoutExtension(file), out int n) && n > last) last = n;
            int next = last + 1;
            var settings = new XmlWriterSettings { Indent = true, NewLineHandling = NewLineHandling.Entitize, Encoding = new UTF8Encoding(false) };
            using (XmlWriter writer = XmlWriter.Create(Path.Combine(folder, next + ".xml"), settings))
                new XDocument(entry).Save(writer);
            return next;
        }
    }
}
