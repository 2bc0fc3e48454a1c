// Replacement for the YS open API, for development and tests: serves documents from a JSON data file; not the real service.
//
// Usage: YsApi <port> <data.json>. It listens on http://127.0.0.1:<port>. The data file is read again on every request
// (a rewritten file takes effect at once, no restart). Every reply is JSON computed from the request and that file.
//
// Data file:
//   { "tenants":   ["<tenantId>", ...],                 getGatewayAddress knows these tenants
//     "apps":      { "<appKey>": "<appSecret>", ... },   getAccessToken checks signatures with these secrets
//     "documents": { "<key>": [ {document}, ... ], ... } }
// <key> is the /yonbip/ path without "/yonbip/" and without a final /list, /listmdd, /querylist, /detail or
// /newBatchDetail. That last segment chooses what the call does (the HTTP method does not matter):
//   list, listmdd, querylist  filters documents[key] by the body and pages them: data.recordList, pageCount, endPageIndex...
//   detail                    data = the document whose "id" equals the id parameter, else {"_emptyResult": true}
//   anything else             data = [documents that match the body]; e.g. digitalModel/queryOrgFuncList,
//                             digitalModel/transtype/tree, and merchant/newBatchDetail (key digitalModel/merchant)
// Body filters (query-string parameters other than access_token count as body keys too):
//   simpleVOs [{field, op, value1}]            op eq or gt; a field may be a dotted path
//                                              through objects and arrays ("materOuts.materialReqType"); a document
//                                              without the field does not match
//   simple {"f": v}                            f > v when v is a date ("changed after"), else f == v;
//          {"open_f_begin": v, "open_f_end": w} v <= f <= w; a document without f does not match
//   beginTime / endTime                        bounds (inclusive) on the document's pubts
//   queryOrders [{field, order}]               sorting, "asc" or "desc"
//   pageIndex, pageSize, or page {pageIndex, pageSize}   paging (defaults 1 and 10); isSum is ignored
//   any other key k with a scalar value v      k == v; with an array, k equals one of its items (e.g. queryOrgFuncList's
//                                              "code": [...], transtype/list's "path": "<parent id>" compared with the
//                                              document's "path"); a document without k is not filtered by it
//   a body that is an array (newBatchDetail)   each item is one such filter object; data = documents matching any item
// Values compare as numbers when both sides are numbers, as dates when both look like yyyy-MM-dd..., else as strings.
// Errors: a /yonbip/ call without a token issued here (valid 7200 s) answers code "401"; a bad body or simpleVO op
// code "400"; a key missing from "documents" (write [] for none) or any other path HTTP 404.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace YsApiStandIn
{
    public static class Program
    {
        static int port;
        static DataFile dataFile;
        static readonly ConcurrentDictionary<string, DateTime> tokens = new ConcurrentDictionary<string, DateTime>();
        static readonly JsonSerializerOptions writeOptions = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        static readonly string[] listSuffixes = { "/list", "/listmdd", "/querylist" };
        const int TokenSeconds = 7200;

        public static int Main(string[] args)
        {
            if (args.Length != 2 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("usage: YsApi <port> <data.json>");
                return 2;
            }
            dataFile = new DataFile(Path.GetFullPath(args[1]));
            try { dataFile.Load(); } // fail now, not at the first request, when the file is missing or not JSON
            catch (Exception ex)
            {
                Console.Error.WriteLine($"YsApi: cannot read {dataFile.Path}: {ex.Message}");
                return 1;
            }

            var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = Array.Empty<string>() });
            builder.Logging.ClearProviders();
            builder.WebHost.UseKestrel(o => o.Listen(IPAddress.Loopback, port));
            var app = builder.Build();
            app.Run(Handle);
            Console.WriteLine($"YsApi stand-in listening on http://127.0.0.1:{port}, data file {dataFile.Path}");
            app.Run();
            return 0;
        }

        static async Task Handle(HttpContext ctx)
        {
            string path = ctx.Request.Path.Value ?? "";
            string body;
            using (var reader = new StreamReader(ctx.Request.Body, Encoding.UTF8))
                body = await reader.ReadToEndAsync();
            int status;
            JsonObject reply;
            try
            {
                (status, reply) = Route(path, ctx.Request, body, dataFile.Load());
            }
            catch (BadRequest ex)
            {
                (status, reply) = (200, Message("400", ex.Message));
            }
            catch (Exception ex)
            {
                (status, reply) = (500, Message("500", ex.GetType().Name + ": " + ex.Message));
            }
            Console.WriteLine($"{ctx.Request.Method} {path} -> {status} code {reply["code"]}" + (status == 500 ? " " + reply["message"] : ""));
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            await ctx.Response.WriteAsync(reply.ToJsonString(writeOptions), Encoding.UTF8);
        }

        static (int, JsonObject) Route(string path, HttpRequest request, string body, JsonObject data)
        {
            var query = request.Query;
            if (path == "/open-auth/dataCenter/getGatewayAddress")
            {
                string tenant = query["tenantId"];
                if (!(data["tenants"] is JsonArray tenants) || !tenants.Any(t => Scalar(t) == tenant))
                    return (200, Message("40001", $"unknown tenantId '{tenant}'"));
                string url = $"http://127.0.0.1:{port}";
                return (200, Ok("00000", new JsonObject { ["gatewayUrl"] = url, ["tokenUrl"] = url }));
            }
            if (path == "/open-auth/selfAppAuth/getAccessToken")
            {
                string appKey = query["appKey"], timestamp = query["timestamp"];
                string secret = appKey == null ? null : Scalar(data["apps"]?[appKey]);
                if (secret == null)
                    return (200, Message("40002", $"unknown appKey '{appKey}'"));
                string expected;
                using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret)))
                    expected = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes("appKey" + appKey + "timestamp" + timestamp)));
                if (RawQueryValue(request.QueryString.Value, "signature") != expected)
                    return (200, Message("40003", "signature does not match appKey, timestamp and the app secret"));
                string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
                tokens[token] = DateTime.UtcNow.AddSeconds(TokenSeconds);
                return (200, Ok("00000", new JsonObject { ["access_token"] = token, ["expire"] = TokenSeconds }));
            }
            if (!path.StartsWith("/yonbip/"))
                return (404, Message("404", $"unknown path {path}"));

            string accessToken = query["access_token"];
            if (string.IsNullOrEmpty(accessToken) || !tokens.TryGetValue(accessToken, out var expiry) || expiry < DateTime.UtcNow)
                return (200, Message("401", "access_token is missing, unknown or expired"));

            string rest = path.Substring("/yonbip/".Length).TrimEnd('/');
            int slash = rest.LastIndexOf('/');
            string last = slash < 0 ? rest : rest.Substring(slash);
            string kind = listSuffixes.Contains(last) ? "list" : last == "/detail" ? "detail" : last == "/newBatchDetail" ? "batch" : "query";
            string key = kind == "query" ? rest : rest.Substring(0, slash);
            if (!(data["documents"]?[key] is JsonArray docs))
                return (404, Message("404", $"no documents \"{key}\" in the data file for {path}"));

            var filters = Filters(body, query);
            switch (kind)
            {
                case "list":
                    return (200, Ok("200", List(docs, filters[0])));
                case "detail":
                    string id = Scalar(filters[0]["id"]) ?? throw new BadRequest("id is required");
                    var doc = docs.FirstOrDefault(d => Scalar(d?["id"]) == id);
                    return (200, Ok("200", doc?.DeepClone() ?? new JsonObject { ["_emptyResult"] = true }));
                default:
                    return (200, Ok("200", new JsonArray(docs.Where(d => filters.Any(f => Matches(d, f))).Select(d => d.DeepClone()).ToArray())));
            }
        }

        /// <summary>The body as filter objects (one, or one per item of an array body), with the query-string parameters added.</summary>
        static List<JsonObject> Filters(string body, IQueryCollection query)
        {
            JsonNode node = null;
            if (!string.IsNullOrWhiteSpace(body))
            {
                try { node = JsonNode.Parse(body); }
                catch (JsonException ex) { throw new BadRequest("the body is not JSON: " + ex.Message); }
            }
            var filters = node is JsonArray items ? items.OfType<JsonObject>().ToList()
                : new List<JsonObject> { node as JsonObject ?? new JsonObject() };
            foreach (var f in filters)
                foreach (var (k, v) in query)
                    if (k != "access_token" && !f.ContainsKey(k))
                        f[k] = v.ToString();
            return filters;
        }

        static JsonObject List(JsonArray docs, JsonObject p)
        {
            var matching = docs.Where(d => Matches(d, p)).ToList();
            if (p["queryOrders"] is JsonArray orders && orders.Count > 0)
                matching = matching.Select((d, i) => (d, i)).OrderBy(t => t, Comparer<(JsonNode d, int i)>.Create((x, y) =>
                {
                    foreach (var o in orders.OfType<JsonObject>())
                    {
                        string field = Scalar(o["field"]);
                        var a = Values(x.d, field).FirstOrDefault();
                        var b = Values(y.d, field).FirstOrDefault();
                        int c = a == null || b == null ? (a == null ? 1 : 0) - (b == null ? 1 : 0) // missing values last
                            : (Compare(a, b) ?? 0) * (Scalar(o["order"])?.ToLowerInvariant() == "desc" ? -1 : 1);
                        if (c != 0) return c;
                    }
                    return x.i.CompareTo(y.i);
                })).Select(t => t.d).ToList();
            int pageIndex = Int(p["pageIndex"] ?? p["page"]?["pageIndex"], 1);
            int pageSize = Int(p["pageSize"] ?? p["page"]?["pageSize"], 10);
            if (pageIndex < 1) pageIndex = 1;
            if (pageSize < 1) pageSize = 10;
            int pageCount = (matching.Count + pageSize - 1) / pageSize;
            var page = matching.Skip((pageIndex - 1) * pageSize).Take(pageSize).Select(d => d.DeepClone()).ToArray();
            return new JsonObject
            {
                ["pageIndex"] = pageIndex,
                ["pageSize"] = pageSize,
                ["recordCount"] = matching.Count,
                ["recordList"] = new JsonArray(page),
                ["pageCount"] = pageCount,
                ["beginPageIndex"] = 1,
                ["endPageIndex"] = Math.Max(1, pageCount),
            };
        }

        /// <summary>Whether a document passes every filter of the body object p.</summary>
        static bool Matches(JsonNode doc, JsonObject p)
        {
            foreach (var (k, v) in p)
            {
                if (v == null) continue;
                switch (k)
                {
                    case "pageIndex": case "pageSize": case "page": case "isSum": case "queryOrders":
                        break;
                    case "simpleVOs":
                        foreach (var vo in (v as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                            if (!SimpleVO(doc, vo)) return false;
                        break;
                    case "simple":
                        foreach (var (f, value) in v as JsonObject ?? new JsonObject())
                            if (value != null && !Simple(doc, f, value)) return false;
                        break;
                    case "beginTime":
                        if (!Values(doc, "pubts").Any(x => Compare(x, v) >= 0)) return false;
                        break;
                    case "endTime":
                        if (!Values(doc, "pubts").Any(x => Compare(x, v) <= 0)) return false;
                        break;
                    default:
                        if (v is JsonObject) break;
                        var have = Values(doc, k).ToList();
                        var wanted = v is JsonArray a ? a.ToList() : new List<JsonNode> { v };
                        if (have.Count > 0 && !have.Any(x => wanted.Any(w => Compare(x, w) == 0))) return false;
                        break;
                }
            }
            return true;
        }

        static bool SimpleVO(JsonNode doc, JsonObject vo)
        {
            string field = Scalar(vo["field"]) ?? throw new BadRequest("a simpleVO has no field");
            string op = (Scalar(vo["op"]) ?? "eq").ToLowerInvariant();
            JsonNode v1 = vo["value1"];
            return Values(doc, field).Any(x => op switch
            {
                "eq" => Compare(x, v1) == 0,
                "gt" => Compare(x, v1) > 0,
                _ => throw new BadRequest($"unsupported simpleVO op '{op}'"),
            });
        }

        static bool Simple(JsonNode doc, string key, JsonNode value)
        {
            var m = Regex.Match(key, "^open_(.+)_(begin|end)$");
            if (m.Success)
                return Values(doc, m.Groups[1].Value).Any(x => m.Groups[2].Value == "begin" ? Compare(x, value) >= 0 : Compare(x, value) <= 0);
            bool isDate = Date(Scalar(value)).HasValue;
            return Values(doc, key).Any(x => isDate ? Compare(x, value) > 0 : Compare(x, value) == 0);
        }

        /// <summary>The values at a dotted path, through objects and arrays; an array value gives its items.</summary>
        static IEnumerable<JsonNode> Values(JsonNode node, string path)
        {
            if (node is JsonArray array)
                return array.SelectMany(item => Values(item, path));
            if (!(node is JsonObject obj) || path == null)
                return Enumerable.Empty<JsonNode>();
            if (obj.TryGetPropertyValue(path, out var whole))
                return whole is JsonArray items ? items.Where(i => i != null) : whole == null ? Enumerable.Empty<JsonNode>() : new[] { whole };
            int dot = path.IndexOf('.');
            return dot > 0 && obj.TryGetPropertyValue(path.Substring(0, dot), out var child)
                ? Values(child, path.Substring(dot + 1)) : Enumerable.Empty<JsonNode>();
        }

        /// <summary>Compares as numbers, else dates, else ordinal strings; null when a side is missing or not a scalar.</summary>
        static int? Compare(JsonNode a, JsonNode b)
        {
            string x = Scalar(a), y = Scalar(b);
            if (x == null || y == null) return null;
            if (decimal.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out var m) &&
                decimal.TryParse(y, NumberStyles.Float, CultureInfo.InvariantCulture, out var n))
                return m.CompareTo(n);
            DateTime? dx = Date(x), dy = Date(y);
            if (dx.HasValue && dy.HasValue) return dx.Value.CompareTo(dy.Value);
            return Math.Sign(string.CompareOrdinal(x, y));
        }

        static DateTime? Date(string s) =>
            s != null && Regex.IsMatch(s, @"^\d{4}-\d{1,2}-\d{1,2}") &&
            DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d)
                ? d : (DateTime?)null;

        /// <summary>A JSON scalar as text (strings as they are, true/false, numbers as written); null otherwise.</summary>
        static string Scalar(JsonNode n)
        {
            if (!(n is JsonValue v)) return null;
            if (v.TryGetValue<string>(out var s)) return s;
            if (v.TryGetValue<bool>(out var b)) return b ? "true" : "false";
            return v.ToJsonString();
        }

        static int Int(JsonNode n, int fallback) => int.TryParse(Scalar(n), NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : fallback;

        /// <summary>A query-string value percent-decoded but with '+' kept as '+' (a Base64 signature may hold raw '+').</summary>
        static string RawQueryValue(string queryString, string name)
        {
            foreach (var part in (queryString ?? "").TrimStart('?').Split('&'))
                if (part.StartsWith(name + "="))
                    return Uri.UnescapeDataString(part.Substring(name.Length + 1));
            return null;
        }

        static JsonObject Ok(string code, JsonNode data) => new JsonObject { ["code"] = code, ["message"] = "操作成功", ["data"] = data };

        static JsonObject Message(string code, string message) => new JsonObject { ["code"] = code, ["message"] = message };

        sealed class BadRequest : Exception
        {
            public BadRequest(string message) : base(message) { }
        }

        /// <summary>The data file, parsed afresh for each request; a half-written file is retried briefly.</summary>
        sealed class DataFile
        {
            public readonly string Path;
            byte[] last;

            public DataFile(string path) { Path = path; }

            public JsonObject Load()
            {
                for (int attempt = 1; ; attempt++)
                {
                    try
                    {
                        byte[] bytes = File.ReadAllBytes(Path);
                        int bom = bytes.AsSpan().StartsWith(new byte[] { 0xEF, 0xBB, 0xBF }) ? 3 : 0;
                        var root = JsonNode.Parse(bytes.AsSpan(bom), documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true })
                            as JsonObject ?? throw new InvalidDataException("the data file is not a JSON object");
                        lock (this)
                        {
                            if (last != null && !bytes.AsSpan().SequenceEqual(last))
                                Console.WriteLine($"data file {Path} changed, reloaded");
                            last = bytes;
                        }
                        return root;
                    }
                    catch (Exception ex) when (attempt < 100 && (ex is IOException || ex is JsonException || ex is InvalidDataException))
                    {
                        Thread.Sleep(20); // the file may be being rewritten right now: retry for up to 2 s
                    }
                }
            }
        }
    }
}
