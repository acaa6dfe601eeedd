// Stand-in for the two SOAP push services (PushURL and PushURLOld of src/App.config): answers their
// SendPushMsgMulti posts and, in place of delivering to a phone, records each notification as one
// tab-separated line in pushes.log of the data folder: service (new or old), token, type, user id,
// inbox id (new service only) and message.
using System.Net;
using System.Text;
using System.Xml.Linq;

class PushService
{
    const string Response = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\">"
        + "<soap:Body><SendPushMsgMultiResponse xmlns=\"http://tempuri.org/\" /></soap:Body></soap:Envelope>";
    readonly string log;
    static readonly object logLock = new object();

    public PushService(string dataDir)
    {
        log = Path.Combine(dataDir, "pushes.log");
    }

    public void Start(int port)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Handle(context);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("push stand-in: " + e.Message);
                    context.Response.StatusCode = 500;
                    context.Response.Close();
                }
            }
        }) { IsBackground = true }.Start();
    }

    void Handle(HttpListenerContext context)
    {
        string service = context.Request.Url.AbsolutePath.Contains("Old", StringComparison.OrdinalIgnoreCase) ? "old" : "new";
        XDocument body = XDocument.Load(context.Request.InputStream);
        var lines = new StringBuilder();
        foreach (XElement n in body.Descendants().Where(e => e.Name.LocalName == "doNotification"))
        {
            string Field(string name) => n.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value ?? "";
            lines.Append(string.Join("\t", service, Field("Token"), Field("Type"), Field("UserID"), Field("InboxID"), Field("Message"))).Append('\n');
        }
        lock (logLock)
        {
            File.AppendAllText(log, lines.ToString());
        }
        byte[] answer = Encoding.UTF8.GetBytes(Response);
        context.Response.ContentType = "text/xml; charset=utf-8";
        context.Response.ContentLength64 = answer.Length;
        context.Response.OutputStream.Write(answer);
        context.Response.Close();
    }
}
