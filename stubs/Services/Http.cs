// Stands in for the HTTP hosting of the remote servers (IIS/WCF): a minimal HttpListener loop plus the
// SOAP 1.1 envelope and fault handling that BasicHttpBinding clients expect.
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace ServicesStandIn;

internal sealed record Reply(int Status, string ContentType, string Body);

internal static class Http
{
    /// <summary>Listens on 127.0.0.1:port (Host 127.0.0.1 or localhost, any path) and answers every request with handler's reply.</summary>
    public static void Start(int port, Func<HttpListenerRequest, Reply> handler)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Prefixes.Add("http://localhost:" + port + "/");
        listener.Start();
        Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext context = await listener.GetContextAsync();
                _ = Task.Run(() => Serve(context, handler));
            }
        });
    }

    private static void Serve(HttpListenerContext context, Func<HttpListenerRequest, Reply> handler)
    {
        Reply reply;
        try { reply = handler(context.Request); }
        catch (Exception ex) { reply = Soap.Fault("s:Server", ex.Message); }
        try
        {
            byte[] bytes = new UTF8Encoding(false).GetBytes(reply.Body);
            context.Response.StatusCode = reply.Status;
            context.Response.ContentType = reply.ContentType;
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
        catch (Exception ex) { Console.Error.WriteLine("reply failed: " + ex.Message); }
    }
}

internal static class Soap
{
    public static readonly XNamespace Env = "http://schemas.xmlsoap.org/soap/envelope/";
    public static readonly XNamespace Tempuri = "http://tempuri.org/";
    public static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";

    /// <summary>The SOAPAction header without its quotes.</summary>
    public static string Action(HttpListenerRequest request) => (request.Headers["SOAPAction"] ?? "").Trim().Trim('"');

    /// <summary>The operation element: the first child of the envelope's Body.</summary>
    public static XElement Operation(HttpListenerRequest request)
    {
        XDocument envelope = XDocument.Load(request.InputStream, LoadOptions.PreserveWhitespace);
        XElement body = envelope.Root?.Element(Env + "Body") ?? throw new InvalidDataException("no SOAP 1.1 Body");
        return body.Elements().FirstOrDefault() ?? throw new InvalidDataException("empty SOAP Body");
    }

    /// <summary>A child element by local name (data contract members carry their contract's namespace).</summary>
    public static XElement Child(XElement parent, string localName) =>
        parent?.Elements().FirstOrDefault(e => e.Name.LocalName == localName);

    /// <summary>The element's text, or null when it is missing or i:nil.</summary>
    public static string Text(XElement element) =>
        element == null || (string)element.Attribute(Xsi + "nil") == "true" ? null : element.Value;

    public static Reply Ok(XElement content) =>
        new(200, "text/xml; charset=utf-8", Write(new XElement(Env + "Envelope", new XAttribute(XNamespace.Xmlns + "s", Env.NamespaceName),
            new XElement(Env + "Body", content))));

    public static Reply Fault(string code, string message) =>
        new(500, "text/xml; charset=utf-8", Write(new XElement(Env + "Envelope", new XAttribute(XNamespace.Xmlns + "s", Env.NamespaceName),
            new XElement(Env + "Body", new XElement(Env + "Fault",
                new XElement("faultcode", code),
                new XElement("faultstring", new XAttribute(XNamespace.Xml + "lang", "en-US"), message))))));

    /// <summary>Serialises without declaration or indentation; carriage returns are kept as character references.</summary>
    public static string Write(XNode node)
    {
        var settings = new XmlWriterSettings { OmitXmlDeclaration = true, NewLineHandling = NewLineHandling.Entitize };
        var text = new StringWriter();
        using (XmlWriter writer = XmlWriter.Create(text, settings)) node.WriteTo(writer);
        return text.ToString();
    }

    /// <summary>True when name can serve as a single folder or file name under a data folder.</summary>
    public static bool IsSafeName(string name) =>
        !string.IsNullOrWhiteSpace(name) && name != "." && name != ".." &&
        name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && name.IndexOfAny(new[] { '/', '\\', ':' }) < 0;
}
