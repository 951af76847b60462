/*
 * Stand-in for the two AI services the translator calls (Google's Gemini API and GapGPT's chat
 * completions), which can't be reached from this machine. It is an HTTP proxy on 127.0.0.1: it
 * answers CONNECT, ends TLS with a certificate for both hosts signed by a CA it makes at start,
 * and "translates" each {index, content} entry it is sent into "<target>: <content>", where
 * <target> is the language the prompt names. A key not in its list gets 401.
 * Usage: AiServiceStandIn <folder> <key,key,...>; it writes <folder>/ca.pem, then <folder>/port.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

// Each accepted connection is served on its own task. A CONNECT to one of the two hosts gets 200,
// TLS is ended with the server certificate, then one request is read and answered and the
// connection is closed, so every call needs a new connection. Any other first request gets 403.
string folder = args[0];
var keys = args[1].Split(',').ToHashSet();
string[] hosts = ["generativelanguage.googleapis.com", "api.gapgpt.app"];
var plainJson = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

var now = DateTimeOffset.UtcNow;
using var caKey = RSA.Create(2048);
var caRequest = new CertificateRequest("CN=AI service stand-in CA", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
using var ca = caRequest.CreateSelfSigned(now.AddDays(-1), now.AddDays(30));

using var serverKey = RSA.Create(2048);
var serverRequest = new CertificateRequest("CN=" + hosts[0], serverKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var names = new SubjectAlternativeNameBuilder();
foreach (var host in hosts) names.AddDnsName(host);
serverRequest.CertificateExtensions.Add(names.Build());
serverRequest.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
using var signed = serverRequest.Create(ca, now.AddDays(-1), now.AddDays(29), RandomNumberGenerator.GetBytes(8));
var serverCertificate = X509CertificateLoader.LoadPkcs12(signed.CopyWithPrivateKey(serverKey).Export(X509ContentType.Pfx), null);

var listener = new TcpListener(IPAddress.Loopback, 0);
listener.Start();
File.WriteAllText(Path.Combine(folder, "ca.pem"), ca.ExportCertificatePem());
File.WriteAllText(Path.Combine(folder, "port"), ((IPEndPoint)listener.LocalEndpoint).Port.ToString());
Console.WriteLine($"AI service stand-in listening on {listener.LocalEndpoint}");

while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(async () =>
    {
        try { await Serve(client); }
        catch (Exception ex) { Console.WriteLine("connection failed: " + ex.Message); }
        finally { client.Dispose(); }
    });
}

async Task Serve(TcpClient client)
{
    Stream stream = client.GetStream();
    var (requestLine, _, _) = await ReadRequest(stream);
    string target = requestLine.Split(' ')[1];
    string host = target.Split(':')[0];
    if (!requestLine.StartsWith("CONNECT ") || !hosts.Contains(host))
    {
        await Write(stream, "HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
        return;
    }
    await Write(stream, "HTTP/1.1 200 Connection established\r\n\r\n");
    using var tls = new SslStream(stream);
    await tls.AuthenticateAsServerAsync(serverCertificate);
    var (line, headers, body) = await ReadRequest(tls);
    var (status, answer) = Answer(line, headers, body);
    byte[] bytes = Encoding.UTF8.GetBytes(answer);
    await Write(tls, $"HTTP/1.1 {status} {(status == 200 ? "OK" : "Unauthorized")}\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: {bytes.Length}\r\nConnection: close\r\n\r\n");
    await tls.WriteAsync(bytes);
    await tls.FlushAsync();
}

(int, string) Answer(string requestLine, Dictionary<string, string> headers, string body)
{
    string path = requestLine.Split(' ')[1];
    var request = JsonNode.Parse(body)!;
    if (path.StartsWith("/v1/chat/completions"))
    {
        string key = headers.GetValueOrDefault("authorization", "").Replace("Bearer ", "");
        if (!keys.Contains(key)) return (401, """{"error":{"message":"Invalid API key","type":"invalid_request_error"}}""");
        string prompt = request["messages"]![0]!["content"]!.GetValue<string>();
        string translated = Translate(prompt, @"translates subtitles to ([^\s.]+)", prompt[(prompt.LastIndexOf("Input:\n") + 7)..]);
        return (200, new JsonObject { ["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = translated } }) }.ToJsonString(plainJson));
    }
    string apiKey = headers.GetValueOrDefault("x-goog-api-key") ?? Regex.Match(path, "[?&]key=([^&]+)").Groups[1].Value;
    // A rejected key gets 401 UNAUTHENTICATED here, whereas the Gemini API answers an invalid key
    // with 400 INVALID_ARGUMENT.
    if (!keys.Contains(apiKey)) return (401, """{"error":{"code":401,"message":"API key not valid.","status":"UNAUTHENTICATED"}}""");
    string instruction = string.Concat(request["systemInstruction"]!["parts"]!.AsArray().Select(p => p!["text"]!.GetValue<string>()));
    string text = request["contents"]![0]!["parts"]![0]!["text"]!.GetValue<string>();
    string answer = "```json\n" + Translate(instruction, @"Translate 'content' to ([^\s.]+)", text) + "\n```";
    var part = new JsonObject { ["text"] = answer };
    return (200, new JsonObject { ["candidates"] = new JsonArray(new JsonObject { ["content"] = new JsonObject { ["parts"] = new JsonArray(part), ["role"] = "model" }, ["finishReason"] = "STOP", ["index"] = 0 }) }.ToJsonString(plainJson));
}

string Translate(string prompt, string languagePattern, string entries)
{
    string language = Regex.Match(prompt, languagePattern).Groups[1].Value;
    var array = JsonNode.Parse(entries)!.AsArray();
    foreach (var entry in array)
    {
        entry!["content"] = $"{language}: {entry["content"]!.GetValue<string>()}";
    }
    return array.ToJsonString(plainJson);
}

async Task<(string, Dictionary<string, string>, string)> ReadRequest(Stream stream)
{
    var head = new List<byte>();
    var one = new byte[1];
    while (!(head.Count >= 4 && head[^4] == '\r' && head[^3] == '\n' && head[^2] == '\r' && head[^1] == '\n'))
    {
        if (await stream.ReadAsync(one) == 0) throw new IOException("connection closed before the request ended");
        head.Add(one[0]);
    }
    string[] lines = Encoding.ASCII.GetString(head.ToArray()).Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
    var headers = lines.Skip(1).Select(l => l.Split(':', 2)).ToDictionary(p => p[0].Trim().ToLowerInvariant(), p => p[1].Trim());
    var body = new byte[int.Parse(headers.GetValueOrDefault("content-length", "0"))];
    await stream.ReadExactlyAsync(body);
    return (lines[0], headers, Encoding.UTF8.GetString(body));
}

async Task Write(Stream stream, string text)
{
    await stream.WriteAsync(Encoding.ASCII.GetBytes(text));
    await stream.FlushAsync();
}
