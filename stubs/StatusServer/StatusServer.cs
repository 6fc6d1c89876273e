// Stand-in for the game's status server: serves the monthly challenge reply built from challenges.json on
// loopback (GET /challenges) and verifies purchases of the premium product (POST /verify).
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

public sealed class StatusServer : IDisposable
{
    readonly HttpListener _listener = new HttpListener();
    readonly JObject _data;
    bool _unlocked;

    public StatusServer(string prefix, string dataFile)
    {
        _data = JObject.Parse(File.ReadAllText(dataFile));
        _unlocked = (bool?)_data["premium"]?["unlocked"] ?? false;
        _listener.Prefixes.Add(prefix);
        _listener.Start();
        Task.Run(Serve);
    }

    public void Dispose() => _listener.Abort();

    async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            var (status, body) = Answer(context.Request);
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    (int, string) Answer(HttpListenerRequest request)
    {
        switch (request.HttpMethod + " " + request.Url.AbsolutePath)
        {
            case "GET /challenges":
                return (200, Reply().ToString());
            case "POST /verify":
                var purchase = JObject.Parse(new StreamReader(request.InputStream).ReadToEnd());
                if ((string)purchase["productId"] != (string)_data["premium"]?["productId"] || string.IsNullOrEmpty((string)purchase["transactionId"]))
                    return (400, "{\"verified\":false}");
                _unlocked = true;
                return (200, "{\"verified\":true}");
            default:
                return (404, "{}");
        }
    }

    /// The month and days left come from the clock, or from the dev time-travel date, which flags the reply Dev.
    JObject Reply()
    {
        var reply = (JObject)_data.DeepClone();
        var devDate = (DateTime?)reply["devDate"];
        reply.Remove("devDate");
        var date = devDate ?? DateTime.UtcNow;
        reply["month"] = new JObject { ["key"] = date.ToString("yyyy-MM"), ["daysLeft"] = DateTime.DaysInMonth(date.Year, date.Month) - date.Day + 1 };
        if (devDate != null) reply["timeTravel"] = new JObject { ["dev"] = true };
        if (reply["premium"] is JObject premium) premium["unlocked"] = _unlocked;
        return reply;
    }

    static void Main(string[] args)
    {
        string prefix = $"http://localhost:{(args.Length > 0 ? args[0] : "5080")}/";
        using var server = new StatusServer(prefix, Path.Combine(AppContext.BaseDirectory, args.Length > 1 ? args[1] : "challenges.json"));
        Console.WriteLine("Status server on " + prefix);
        Thread.Sleep(Timeout.Infinite);
    }
}
