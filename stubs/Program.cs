// Stand-in for the two outside servers that the service talks to, on 127.0.0.1: the trucks API
// (GET /login/gettrucks) and the telemetry portal (login at /tem/fleet/main, files at /tem/telemetryDownload).
// Arguments: port, user name, password, trucks JSON file, telemetry CSV file (vehicle id,time,readings...).
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace Stub
{
    public class Program
    {
        public static void Main(string[] args)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
            listener.Start();
            string session = Guid.NewGuid().ToString("N");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;
                bool signedIn = request.Cookies["session"]?.Value == session;
                string body = "";
                response.ContentType = "text/html";
                if (request.Url.AbsolutePath == "/login/gettrucks")
                {
                    body = File.ReadAllText(args[3]);
                    response.ContentType = "application/json";
                }
                else if (request.Url.AbsolutePath == "/tem/fleet/main")
                {
                    string form = request.HttpMethod == "POST" ? new StreamReader(request.InputStream).ReadToEnd() : null;
                    if (form != null && Uri.UnescapeDataString(form.Replace('+', ' ')) == "username=" + args[1] + "&password=" + args[2])
                    {
                        response.AppendHeader("Set-Cookie", "session=" + session + "; Path=/");
                        response.Redirect("/tem/fleet/main");
                    }
                    else
                    {
                        body = signedIn ? "<h1>Fleet</h1>" : "<form method=post><input id=username name=username><input id=password name=password type=password><input type=submit class=buttonText value=Login></form>";
                    }
                }
                else if (request.Url.AbsolutePath == "/tem/telemetryDownload" && signedIn)
                {
                    string vehicleId = request.QueryString["vehicleId"];
                    string start = request.QueryString["startTime"];
                    DateTime startTime = DateTime.ParseExact(start, "yyyy-MM-dd-HH:mm:ss", CultureInfo.InvariantCulture);
                    DateTime endTime = DateTime.ParseExact(request.QueryString["endTime"], "yyyy-MM-dd-HH:mm:ss", CultureInfo.InvariantCulture);
                    body = string.Concat(from line in File.ReadLines(args[4]) let row = line.Split(',') let time = DateTime.Parse(row[1]) where row[0] == vehicleId && time >= startTime && time < endTime select line + "\n");
                    response.ContentType = "text/csv";
                    response.AppendHeader("Content-Disposition", "attachment; filename=telemetry-" + vehicleId + "-" + start.Replace(":", "") + ".csv");
                }
                else
                {
                    response.StatusCode = request.Url.AbsolutePath == "/tem/telemetryDownload" ? 401 : 404;
                }
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                response.OutputStream.Write(bytes, 0, bytes.Length);
                response.Close();
            }
        }
    }
}
