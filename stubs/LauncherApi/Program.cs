// Stand-in for the launcher REST API and its download host, run on this machine for the patcher.
// Usage: mono LauncherApi.exe PORT FOLDER
// Listens on http://127.0.0.1:PORT/. The two POST fetch routes answer {"url": ...} pointing at the GET
// routes below, which serve the hash list and a zip of FOLDER, both made anew for each request.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LauncherApi
{
    static class Program
    {
        static string folder;

        static void Main(string[] args)
        {
            string prefix = "http://127.0.0.1:" + int.Parse(args[0]) + "/";
            folder = Path.GetFullPath(args[1]).TrimEnd('/');

            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("LauncherApi on " + prefix + " serving " + folder);

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string route = context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath;
                Console.WriteLine(route);
                try
                {
                    switch (route)
                    {
                        case "POST /fetch/patcher/launcher-hash-download-url":
                            AnswerUrl(context, prefix + "files/hash.json");
                            break;
                        case "POST /fetch/patcher/launcher-download-url":
                            AnswerUrl(context, prefix + "files/launcher.zip");
                            break;
                        case "GET /files/hash.json":
                            Answer(context, 200, "application/json", Encoding.UTF8.GetBytes(HashList()));
                            break;
                        case "GET /files/launcher.zip":
                            Answer(context, 200, "application/zip", Zip());
                            break;
                        default:
                            Answer(context, 404, "text/plain", Encoding.UTF8.GetBytes("not found"));
                            break;
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                    context.Response.Abort();
                }
            }
        }

        // The patcher posts {"data":{"env":"prod"}}; a body without data.env is refused.
        static void AnswerUrl(HttpListenerContext context, string url)
        {
            string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
            JsonElement env;
            try
            {
                if (!JsonDocument.Parse(body).RootElement.GetProperty("data").TryGetProperty("env", out env) || env.ValueKind != JsonValueKind.String)
                {
                    throw new FormatException();
                }
            }
            catch (Exception)
            {
                Answer(context, 400, "text/plain", Encoding.UTF8.GetBytes("bad request"));
                return;
            }
            Answer(context, 200, "application/json", Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { url })));
        }

        static void Answer(HttpListenerContext context, int status, string contentType, byte[] body)
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        static string[] Files()
        {
            return Directory.GetFiles(folder, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal).ToArray();
        }

        static string Relative(string file)
        {
            return file.Substring(folder.Length + 1).Replace('\\', '/');
        }

        static string HashList()
        {
            var hashes = Files().Select(file =>
            {
                using (var md5 = MD5.Create())
                using (var stream = File.OpenRead(file))
                {
                    string hash = BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                    return new { path = Relative(file), hash };
                }
            }).ToArray();
            return JsonSerializer.Serialize(new { hashes });
        }

        static byte[] Zip()
        {
            using (var memory = new MemoryStream())
            {
                using (var archive = new ZipArchive(memory, ZipArchiveMode.Create, true))
                {
                    foreach (string file in Files())
                    {
                        using (Stream entry = archive.CreateEntry(Relative(file)).Open())
                        using (Stream stream = File.OpenRead(file))
                        {
                            stream.CopyTo(entry);
                        }
                    }
                }
                return memory.ToArray();
            }
        }
    }
}
