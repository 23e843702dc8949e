// Stands in for the central configuration WCF service (contract ConfigServiceReference1.IConfigurationManager,
// operation IsConfigurationValid). Held configurations are operator files
// <data>/configuration/<PracticeCode>/<ControlSourceName>.txt with lines Name=Value.
using System.Net;
using System.Xml.Linq;

namespace ServicesStandIn;

internal sealed class ConfigurationService
{
    private const string ValidAction = "http://tempuri.org/IConfigurationManager/IsConfigurationValid";
    private static readonly XNamespace Z = "http://schemas.microsoft.com/2003/10/Serialization/";

    private readonly string root;

    public ConfigurationService(string root) => this.root = root;

    public Reply Handle(HttpListenerRequest request)
    {
        string action = Soap.Action(request);
        if (action != ValidAction)
            return Soap.Fault("s:Client", "The configuration stand-in does not handle action '" + action + "'.");
        XElement metaData = Soap.Child(Soap.Operation(request), "localConfig");
        string local = Soap.Text(Soap.Child(metaData, "LocalConfigurationObject"));
        if (string.IsNullOrEmpty(local)) return Soap.Fault("s:Client", "localConfig carries no LocalConfigurationObject.");
        string answer = Answer(local,
            Held(Soap.Text(Soap.Child(metaData, "PracticeCode")), Soap.Text(Soap.Child(metaData, "ControlSourceName"))));
        return Soap.Ok(new XElement(Soap.Tempuri + "IsConfigurationValidResponse",
            new XElement(Soap.Tempuri + "IsConfigurationValidResult", answer)));
    }

    /// <summary>The held Name=Value pairs (names case-insensitive, last one wins), or an empty set when no file is held.</summary>
    private Dictionary<string, string> Held(string practiceCode, string controlSourceName)
    {
        var held = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!Soap.IsSafeName(practiceCode) || !Soap.IsSafeName(controlSourceName)) return held;
        string file = Path.Combine(root, practiceCode, controlSourceName + ".txt");
        if (!File.Exists(file)) return held;
        foreach (string raw in File.ReadAllLines(file))
        {
            string line = raw.Trim();
            int equals = line.IndexOf('=');
            if (line.StartsWith('#') || equals <= 0) continue;
            held[line[..equals].Trim()] = line[(equals + 1)..].Trim();
        }
        return held;
    }

    /// <summary>
    /// The local NetDataContractSerializer document with the held values put in and IsCurrent set to whether
    /// nothing had to change. Root, z:Type and z:Assembly stay as the client wrote them, so it can read the answer.
    /// </summary>
    private static string Answer(string local, Dictionary<string, string> held)
    {
        XDocument document = XDocument.Parse(local, LoadOptions.PreserveWhitespace);
        XElement[] members = document.Root.Elements().ToArray();
        // Shared string instances are written once with z:Id and then as z:Ref; give each member its own value.
        foreach (XElement member in members)
        {
            string reference = (string)member.Attribute(Z + "Ref");
            if (reference == null) continue;
            XElement target = document.Root.Descendants().FirstOrDefault(e => (string)e.Attribute(Z + "Id") == reference);
            Set(member, Soap.Text(target));
        }
        bool current = true;
        foreach (var (name, value) in held)
        {
            XElement member = members.FirstOrDefault(e => string.Equals(e.Name.LocalName, name, StringComparison.OrdinalIgnoreCase));
            if (member == null || member.Name.LocalName == "IsCurrent" || Soap.Text(member) == value) continue;
            Set(member, value);
            current = false;
        }
        XElement isCurrent = members.FirstOrDefault(e => e.Name.LocalName == "IsCurrent");
        if (isCurrent != null) Set(isCurrent, current ? "true" : "false");
        return Soap.Write(document);
    }

    private static void Set(XElement member, string value)
    {
        member.Attribute(Z + "Ref")?.Remove();
        member.Attribute(Soap.Xsi + "nil")?.Remove();
        member.RemoveNodes();
        if (value == null) member.SetAttributeValue(Soap.Xsi + "nil", "true");
        else member.Value = value;
    }
}
