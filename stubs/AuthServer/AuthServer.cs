// Stand-in for the add-in's sign-in and licence service (a hosted REST service that cannot be had
// here). It listens on loopback only, refuses every sign-in as the service refuses bad credentials
// (a licence server's stand-in always refuses) and accepts a password-reset request.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace ElviRel.Stubs
{
    public sealed class AuthServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public AuthServer(int port = 0)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Url = $"http://127.0.0.1:{port}";
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            _ = Task.Run(Serve);
        }

        /// <summary>The address to give the add-in in ELVIREL_SUPABASE_URL.</summary>
        public string Url { get; }

        public static void Main(string[] args)
        {
            using var server = new AuthServer(args.Length > 0 ? int.Parse(args[0]) : 0);
            Console.WriteLine(server.Url);
            Console.In.ReadLine();
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                Answer(ctx);
            }
        }

        private static void Answer(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            string body = new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd();
            (int status, object reply) = (req.HttpMethod, req.Url.AbsolutePath) switch
            {
                _ when string.IsNullOrEmpty(req.Headers["apikey"]) => (401, new { message = "No API key found in request" }),
                ("POST", "/auth/v1/token") => (400, new { error = "invalid_grant", error_description = "Invalid login credentials" }),
                ("POST", "/auth/v1/recover") when HasEmail(body) => (200, new { }),
                ("POST", "/auth/v1/recover") => (400, new { msg = "Unable to validate email address: invalid format" }),
                _ => (404, (object)new { message = "Not found" }),
            };
            byte[] bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(reply));
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        private static bool HasEmail(string body)
        {
            try
            {
                using var doc = JsonDocument.Parse(body);
                return doc.RootElement.TryGetProperty("email", out var e) && (e.GetString() ?? "").Contains('@');
            }
            catch (JsonException) { return false; }
        }

        public void Dispose() => _listener.Close();
    }
}
