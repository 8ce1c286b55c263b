// Stand-in for the Azure Communication Services email endpoint: takes POST emails:send, writes each
// accepted message to <outbox>/<id>.json and answers 202 {"id":"<id>"}; a message without a To address,
// or with an address lacking '@', gets 400. Arguments: URL prefix, outbox folder.
using System.Net;
using System.Text;
using System.Text.Json;

string prefix = args.Length > 0 ? args[0] : "http://localhost:5125/";
string outbox = args.Length > 1 ? args[1] : "outbox";
Directory.CreateDirectory(outbox);
var listener = new HttpListener();
listener.Prefixes.Add(prefix);
listener.Start();
Console.WriteLine($"Listening on {prefix}, outbox {Path.GetFullPath(outbox)}");
while (true)
{
    HttpListenerContext context = listener.GetContext();
    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
    string answer = "";
    context.Response.StatusCode = 404;
    if (context.Request.HttpMethod == "POST" && context.Request.Url.AbsolutePath.EndsWith("emails:send"))
    {
        // A body that is not JSON, or lacks these properties, throws and stops this listener,
        // where the real service answers 400.
        JsonElement recipients = JsonDocument.Parse(body).RootElement.GetProperty("recipients");
        var addresses = new[] { "to", "cc", "bcc" }.SelectMany(list => recipients.GetProperty(list).EnumerateArray());
        context.Response.StatusCode = 400;
        if (recipients.GetProperty("to").GetArrayLength() > 0 && addresses.All(a => a.GetProperty("email").GetString().Contains('@')))
        {
            string id = Guid.NewGuid().ToString();
            File.WriteAllText(Path.Combine(outbox, id + ".json"), body);
            Console.WriteLine(id);
            context.Response.StatusCode = 202;
            answer = $"{{\"id\":\"{id}\"}}";
        }
    }
    context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(answer));
    context.Response.Close();
}
