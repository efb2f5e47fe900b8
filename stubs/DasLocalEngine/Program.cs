// Plain stand-in for the exporter and encoder engines, which are a CAD system's and can't be had
// here. One program serves both roles on ws://127.0.0.1:PORT/: it reads one work item per
// connection and answers with Status messages. Export checks the drawing signature and writes
// result.json (the drawing, and a block for each word of its text after the signature, no
// geometry read) and a blank SVG; encode writes the representations' handles and codes as CBOR.
// Each work item gets a report file.
using System.Formats.Cbor;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace DasLocalEngine
{
    class Engine
    {
        private static string apiKey;
        private static string workFolder;

        static async Task Main(string[] args)
        {
            var port = args[Array.IndexOf(args, "--port") + 1];
            apiKey = args[Array.IndexOf(args, "--api-key") + 1];
            workFolder = Directory.CreateTempSubdirectory("DasLocalEngine").FullName;

            // The launcher holds our standard input: when it closes, the program that started us
            // is gone.
            _ = Task.Run(() =>
            {
                Console.OpenStandardInput().CopyTo(Stream.Null);
                Environment.Exit(0);
            });

            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            while (true)
            {
                var context = await listener.GetContextAsync();
                _ = Task.Run(() => Serve(context));
            }
        }

        private static async Task Serve(HttpListenerContext context)
        {
            var ws = (await context.AcceptWebSocketAsync(null)).WebSocket;
            var buffer = new byte[8192];
            var message = new MemoryStream();
            WebSocketReceiveResult received;
            do
            {
                received = await ws.ReceiveAsync(buffer, CancellationToken.None);
                message.Write(buffer, 0, received.Count);
            }
            while (!received.EndOfMessage);

            var item = JObject.Parse(Encoding.UTF8.GetString(message.ToArray()));
            var id = (string)item["conversationId"];
            await SendStatus(ws, id, "\"status\":\"pending\"");

            var activity = (string)item["activity"];
            var report = new StringBuilder($"activity: {activity}\n");
            bool done;
            try
            {
                if ((string)item["apiKey"] != apiKey)
                {
                    throw new InvalidOperationException("wrong API key");
                }
                done = activity == "export" ? Export(item["arguments"], report) : Encode(item["arguments"], report);
            }
            catch (Exception e)
            {
                report.AppendLine("error: " + e.Message);
                done = false;
            }

            var reportFile = Path.Combine(workFolder, id + ".txt");
            File.WriteAllText(reportFile, report.ToString());
            await SendStatus(ws, id, $"\"status\":\"{(done ? "success" : "failedInstructions")}\",\"reportUrl\":\"{reportFile}\"");

            // Answer the client's close.
            while (ws.State == WebSocketState.Open)
            {
                await ws.ReceiveAsync(buffer, CancellationToken.None);
            }
            if (ws.State == WebSocketState.CloseReceived)
            {
                await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "completed", CancellationToken.None);
            }
            context.Response.Close();
        }

        private static Task SendStatus(WebSocket ws, string id, string data)
        {
            var text = $"{{\"conversationId\":\"{id}\",\"action\":\"Status\",\"data\":{{{data},\"id\":\"{id}\"}}}}";
            return ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
        }

        private static bool Export(JToken arguments, StringBuilder report)
        {
            var dwgFile = (string)arguments["dwgFile"];
            var outputFolder = (string)arguments["outputFolder"];
            report.AppendLine($"drawing: {dwgFile}\nuseCRX: {arguments["useCRX"]}");
            var content = File.ReadAllBytes(dwgFile);
            var signature = Encoding.ASCII.GetString(content, 0, Math.Min(6, content.Length));
            if (!signature.StartsWith("AC10"))
            {
                report.AppendLine("not a drawing: it does not begin with AC10");
                return false;
            }

            var checksum = Convert.ToHexStringLower(SHA1.HashData(content));
            var name = Path.GetFileName(dwgFile);
            var svg = name + ".svg";
            File.WriteAllText(Path.Combine(outputFolder, svg), "<svg xmlns=\"http://www.w3.org/2000/svg\"/>");
            // The key "*" stands for the block's own handle.
            var representation = new JObject { ["code"] = signature, ["params"] = new JArray(), ["svg"] = svg };
            var blocks = new JObject();
            var words = Encoding.ASCII.GetString(content).Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).ToList();
            for (var i = 0; i < words.Count; i++)
            {
                blocks[words[i]] = new JObject { ["handle"] = (i + 1).ToString("X"), ["tags"] = new JArray(), ["represents"] = new JObject { ["*"] = representation } };
            }
            var result = new JObject
            {
                ["Header"] = new JObject
                {
                    ["Checksum"] = checksum,
                    ["handle"] = checksum.Substring(0, 8),
                    ["tags"] = new JArray(Path.GetFileNameWithoutExtension(name)),
                    ["represents"] = new JObject { ["*"] = representation }
                },
                ["Blocks"] = blocks
            };
            File.WriteAllText(Path.Combine(outputFolder, "result.json"), result.ToString());
            report.AppendLine($"wrote: result.json and {svg} in {outputFolder}");
            return true;
        }

        private static bool Encode(JToken arguments, StringBuilder report)
        {
            foreach (var drawing in arguments["drawings"])
            {
                var representations = drawing["representations"].ToList();
                var writer = new CborWriter();
                writer.WriteStartArray(representations.Count);
                foreach (var representation in representations)
                {
                    writer.WriteStartMap(2);
                    writer.WriteTextString("handle");
                    writer.WriteTextString((string)representation["Handle"]);
                    writer.WriteTextString("code");
                    writer.WriteTextString((string)representation["Code"]);
                    writer.WriteEndMap();
                }
                writer.WriteEndArray();
                var encodeFile = Path.Combine((string)drawing["outputFolder"], "encode.cbor");
                File.WriteAllBytes(encodeFile, writer.Encode());
                report.AppendLine($"drawing: {drawing["dwgFile"]}\nwrote: {encodeFile} ({representations.Count} representations)");
            }
            return true;
        }
    }
}
