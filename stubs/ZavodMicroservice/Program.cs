// Stand-in for the plant's microservice: employees and their meal tickets from a JSON data file,
// served over HTTP with Basic auth at the endpoints that the plugin's ApiClient calls.
// Changes made by requests are kept in memory while it runs.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace ZavodMicroservice
{
    public class MicroserviceServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly JObject _data;
        private readonly TextWriter _log;

        public MicroserviceServer(string prefix, string dataFile, TextWriter log)
        {
            _data = JObject.Parse(File.ReadAllText(dataFile));
            _log = log;
            _listener.Prefixes.Add(prefix);
        }

        private JArray Employees => (JArray)_data["employees"];
        private JArray Tickets => (JArray)_data["mealTickets"];

        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                while (_listener.IsListening)
                {
                    try
                    {
                        Serve(_listener.GetContext());
                    }
                    catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException)
                    {
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose() => _listener.Close();

        private void Serve(HttpListenerContext context)
        {
            var method = context.Request.HttpMethod;
            var path = context.Request.Url.AbsolutePath.TrimEnd('/');
            var body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
            var expected = "Basic " + Convert.ToBase64String(Encoding.GetEncoding("ISO-8859-1").GetBytes($"{_data["user"]}:{_data["password"]}"));
            JObject answer = null;
            if (context.Request.Headers["Authorization"] != expected)
            {
                context.Response.StatusCode = 401;
            }
            else
            {
                try
                {
                    answer = Handle(method, path, (JObject)JObject.Parse(body)["request"]);
                    context.Response.StatusCode = answer == null ? 404 : 200;
                }
                catch (Exception e)
                {
                    answer = Error("Неверный запрос: " + e.Message);
                    context.Response.StatusCode = 400;
                }
            }
            lock (_log)
            {
                _log.WriteLine($"{method} {path} {body} -> {context.Response.StatusCode} {answer?.ToString(Newtonsoft.Json.Formatting.None)}");
                _log.Flush();
            }
            var bytes = Encoding.UTF8.GetBytes(answer?.ToString() ?? "");
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private JObject Handle(string method, string path, JObject request)
        {
            switch (method + " " + path)
            {
                case "GET /microservice/v1/pass":
                    return Ok(Employees.Where(e => (string)e["passId"] == (string)request["passId"])
                        .Select(e => new JObject { ["humanId"] = e["employeeId"].ToString(), ["name"] = $"{e["lastName"]} {e["firstName"]} {e["midName"]}" }));
                case "GET /microservice/v1/employee":
                    return Ok(Employees.Where(e => (string)e["personnelNumber"] == (string)request["personnelNumber"])
                        .Select(e => new JObject { ["employeeId"] = e["employeeId"].ToString(), ["firstName"] = e["firstName"], ["lastName"] = e["lastName"], ["midName"] = e["midName"] }));
                case "GET /microservice/v1/mealTicket":
                    return Ok(Tickets.Where(t => (int)t["employeeId"] == (int)request["employeeId"] && (string)t["state"] == (string)request["state"]));
                case "POST /microservice/v1/mealTicket":
                    if (!Employees.Any(e => (int)e["employeeId"] == (int)request["employeeId"]))
                    {
                        return Error($"Сотрудник {request["employeeId"]} не найден");
                    }
                    var ticket = new JObject
                    {
                        ["ticketId"] = Tickets.Select(t => (int)t["ticketId"]).DefaultIfEmpty().Max() + 1,
                        ["employeeId"] = request["employeeId"],
                        ["type"] = request["type"],
                        ["state"] = "new",
                        ["reason"] = $"Создан: {request["creatorName"]}",
                        ["expired"] = DateTime.Today.AddDays(1)
                    };
                    Tickets.Add(ticket);
                    return Ok(new[] { ticket });
                case "PATCH /microservice/v1/mealTicket":
                    var used = Tickets.FirstOrDefault(t => (int)t["ticketId"] == (int)request["ticketId"]);
                    if (used == null || (string)used["state"] != "new")
                    {
                        return Error(used == null ? $"Талон {request["ticketId"]} не найден" : $"Талон {request["ticketId"]} не новый: {used["state"]}");
                    }
                    used["state"] = request["state"];
                    used["reason"] = request["reason"];
                    used["used"] = request["used"];
                    return Ok(new[] { used });
                default:
                    return null;
            }
        }

        private static JObject Ok(System.Collections.Generic.IEnumerable<JToken> items) =>
            new JObject { ["response"] = new JArray(items), ["status"] = "ok", ["description"] = "" };

        private static JObject Error(string description) =>
            new JObject { ["response"] = new JArray(), ["status"] = "error", ["description"] = description };

        public static void Main(string[] args)
        {
            var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8085/";
            var dataFile = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json");
            using (var server = new MicroserviceServer(prefix, dataFile, Console.Out))
            {
                server.Start();
                Console.WriteLine($"Zavod microservice stand-in on {prefix}, data {dataFile}");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
