// A stand-in for the EAN generator's server, for trying and testing the program on this machine; it is
// not the real service. It signs users in by e-mail code (no mail is sent: the code is printed on
// standard output), refuses every computer's licence like a licence server that never says yes, and
// hands out batches of sequential EAN-13 codes from one in-memory record of every code it issued.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace EanLicenseServer {
    class Refusal : Exception { public readonly int Status; public Refusal(int status, string message) : base(message) { Status = status; } }

    static class Server {
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        static readonly Dictionary<string, string> codesByEmail = new Dictionary<string, string>();
        static readonly HashSet<string> tokens = new HashSet<string>();
        static readonly HashSet<string> issued = new HashSet<string>();
        static readonly Dictionary<string, List<string>> batches = new Dictionary<string, List<string>>();
        static readonly Dictionary<string, string> batchByRequest = new Dictionary<string, string>();
        static readonly Dictionary<string, long> totalByDevice = new Dictionary<string, long>();

        static void Main(string[] args) {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8731;
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("listening on http://127.0.0.1:" + port);
            while (true) {
                var context = listener.GetContext();
                int status = 200; object answer;
                try { answer = Answer(context.Request); }
                catch (Refusal refusal) { status = refusal.Status; answer = new { error = refusal.Message }; }
                var data = Encoding.UTF8.GetBytes(Json.Serialize(answer));
                context.Response.StatusCode = status; context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = data.Length;
                context.Response.OutputStream.Write(data, 0, data.Length); context.Response.Close();
            }
        }

        static object Answer(HttpListenerRequest request) {
            string route = request.Url.AbsolutePath;
            if (route == "/health") return new { status = "ok" };
            Dictionary<string, object> body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) body = Json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd()) ?? new Dictionary<string, object>();
            if (route == "/v1/auth/request-code") {
                string email = Text(body, "email");
                if (!email.Contains("@")) throw new Refusal(400, "邮箱地址无效。");
                string code = RandomNumber(1000000).ToString("D6"); codesByEmail[email] = code;
                Console.WriteLine("e-mail code for " + email + ": " + code);
                return new { sent = true };
            }
            if (route == "/v1/auth/verify") {
                string email = Text(body, "email"), expected;
                if (!codesByEmail.TryGetValue(email, out expected) || expected != Text(body, "otp")) throw new Refusal(401, "验证码错误或已过期。");
                codesByEmail.Remove(email);
                string token = Guid.NewGuid().ToString("N"); tokens.Add(token);
                return new { token = token };
            }
            string authorization = request.Headers["Authorization"] ?? "";
            if (!authorization.StartsWith("Bearer ") || !tokens.Contains(authorization.Substring(7))) throw new Refusal(401, "登录已失效，请重新用邮箱验证码登录。");
            string device = Text(body, "device");
            switch (route) {
                case "/v1/license/status": return new { active = false, expiresAt = "" };
                case "/v1/license/activate": throw new Refusal(403, "激活码无效或已被使用，本机未能激活。");
                case "/v1/batches/generate": return Generate(body, device);
                case "/v1/batches/check": {
                    List<string> batch;
                    if (!batches.TryGetValue(Text(body, "batchId"), out batch)) throw new Refusal(404, "找不到该批次。");
                    return new { count = batch.Count, formatValid = batch.Count(Valid), recorded = batch.Count(issued.Contains) };
                }
                case "/v1/batches/stats": { long total; totalByDevice.TryGetValue(device, out total); return new { total = total }; }
            }
            throw new Refusal(404, "未知的接口。");
        }

        static object Generate(Dictionary<string, object> body, string device) {
            var clock = Stopwatch.StartNew();
            string requestId = Text(body, "requestId"), variablePrefix = Text(body, "variablePrefix"), startNumber = Text(body, "startNumber"), batchId;
            if (!Regex.IsMatch(variablePrefix, @"^\d{7}$") || Text(body, "mode") != "sequential" || !Regex.IsMatch(startNumber, @"^\d{5}$") || int.Parse(startNumber) > 90000)
                throw new Refusal(400, "请求无效：需要 7 位前缀、连续模式和不超过 90000 的 5 位起始值。");
            if (requestId.Length == 0 || !batchByRequest.TryGetValue(requestId, out batchId)) {
                var batch = new List<string>(10000);
                for (int i = 0, first = int.Parse(startNumber); i < 10000; i++) { string body12 = variablePrefix + (first + i).ToString("D5"); batch.Add(body12 + CheckDigit(body12)); }
                if (batch.Any(issued.Contains)) throw new Refusal(409, "该号段中已有号码发放过，请更换厂商代码或起始值。");
                issued.UnionWith(batch);
                batchId = Guid.NewGuid().ToString("N"); batches[batchId] = batch;
                if (requestId.Length > 0) batchByRequest[requestId] = batchId;
                long total; totalByDevice.TryGetValue(device, out total); totalByDevice[device] = total + batch.Count;
            }
            return new { batchId = batchId, codes = batches[batchId], elapsedMs = clock.Elapsed.TotalMilliseconds };
        }

        static string Text(Dictionary<string, object> body, string name) { object value; return body.TryGetValue(name, out value) && value != null ? Convert.ToString(value) : ""; }

        static char CheckDigit(string twelve) { int sum = 0; for (int i = 0; i < 12; i++) sum += (twelve[i] - '0') * (i % 2 == 0 ? 1 : 3); return (char)('0' + (10 - sum % 10) % 10); }

        static bool Valid(string code) { return Regex.IsMatch(code, @"^\d{13}$") && CheckDigit(code) == code[12]; }

        static int RandomNumber(int below) { var bytes = new byte[4]; using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes); return (int)(BitConverter.ToUInt32(bytes, 0) % (uint)below); }
    }
}
