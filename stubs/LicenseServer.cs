// Stand-in for the licence server, for running the program on this machine. It always refuses:
// it never issues a licence, a trial or a rebind key. Run: dotnet run stubs/LicenseServer.cs [port]
// and point the program at it with QUAROLIX_LIC_SERVER=http://127.0.0.1:<port>.
using System;
using System.IO;
using System.Net;
using System.Text;

int port = args.Length > 0 ? int.Parse(args[0]) : 8765;
var http = new HttpListener();
http.Prefixes.Add("http://127.0.0.1:" + port + "/");
http.Start();
Console.WriteLine("授權伺服器替身：http://127.0.0.1:" + port + "/");
while (true)
{
    var c = http.GetContext();
    using (var r = new StreamReader(c.Request.InputStream)) r.ReadToEnd();
    string path = c.Request.Url?.AbsolutePath ?? "", body;
    if (c.Request.HttpMethod == "POST" && path == "/api/v1/license")
        body = "{\"status\":\"none\",\"server_time\":\"" + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") + "\"}";
    else if (c.Request.HttpMethod == "POST" && path == "/api/v1/rebind-key")
        body = "{\"ok\":false,\"message\":\"這台電腦沒有可以換綁的授權\"}";
    else
    {
        c.Response.StatusCode = 404;
        body = "{\"error\":\"not found\"}";
    }
    Console.WriteLine(c.Request.HttpMethod + " " + path + " → " + body);
    var bytes = Encoding.UTF8.GetBytes(body);
    c.Response.ContentType = "application/json; charset=utf-8";
    c.Response.OutputStream.Write(bytes, 0, bytes.Length);
    c.Response.Close();
}
