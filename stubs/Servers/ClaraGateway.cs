// Stand-in for the assistant's gateway (POST /clara/chat, /clara/tts, /clara/transcribe): replies built from the request, audio it computes, a usage limit per user.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;

namespace Servers
{
    /// <summary>
    /// The gateway the assistant's clients call with a base URL of http://127.0.0.1:PORT/clara.
    /// /chat streams server-sent events: start, status, rag_decision, the reply in chunk events (inline calls such as
    /// [[point:target=ID]] included), per sentence an audio_chunk (base64 16-bit mono 24 kHz PCM, a tone as long as
    /// the sentence, with the calls' speech marks) when tts_enabled, message_end between reply segments,
    /// audio_complete after the last audio, and error for a refused message. /tts answers one text with the same
    /// audio; /transcribe answers a multipart WAV with a transcript that tells its length.
    /// Settings: Gateway:ApiKey (default "local-key"); Gateway:Limit requests per user and endpoint within
    /// Gateway:LimitWindowSeconds (defaults 100 and 86400), beyond which the reply is 429 with the limit's JSON.
    /// </summary>
    public static class ClaraGateway
    {
        public const string Prefix = "/clara";
        public const int MaxMessageLength = 2000;
        const int SampleRate = 24000;
        const int ChunkLength = 12;
        const int EventDelayMs = 5;

        static readonly JsonSerializerOptions Json = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        static readonly Regex Markup = new Regex(@"\[\[[^\]]*\]\]");
        static readonly Regex ObjectLine = new Regex(@"^\s*(?:- )?(?<name>[^\r\n]+?) \(ID: (?<id>[\w\-]+)\)", RegexOptions.Multiline);
        static readonly Regex TriggerTag = new Regex("<trigger-event event-id=\"(?<id>[^\"]+)\" name=\"(?<name>[^\"]*)\"");

        public static void Map(WebApplication app)
        {
            var settings = app.Configuration.GetSection("Gateway");
            string apiKey = settings.GetValue("ApiKey", "local-key");
            var limits = new UsageLimits(settings.GetValue("Limit", 100), settings.GetValue("LimitWindowSeconds", 86400));
            var group = app.MapGroup(Prefix);
            group.MapPost("/chat", ctx => Guarded(ctx, apiKey, limits, "spark_daily", Chat));
            group.MapPost("/tts", ctx => Guarded(ctx, apiKey, limits, "tts_daily", Tts));
            group.MapPost("/transcribe", ctx => Guarded(ctx, apiKey, limits, "stt_daily", Transcribe));
        }

        static async Task Guarded(HttpContext ctx, string apiKey, UsageLimits limits, string limitName, Func<HttpContext, Task> handler)
        {
            if (ctx.Request.Headers["X-API-Key"] != apiKey)
            {
                await Reply(ctx, 401, new { error = "Invalid API key" });
                return;
            }
            string user = ctx.Request.Headers["X-User-Id"];
            var refusal = limits.TryUse(limitName, string.IsNullOrEmpty(user) ? "anonymous" : user);
            if (refusal != null)
            {
                await Reply(ctx, 429, refusal);
                return;
            }
            await handler(ctx);
        }

        static async Task Reply(HttpContext ctx, int status, object body)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            await ctx.Response.WriteAsync(JsonSerializer.Serialize(body, Json));
        }

        // ---------------- /chat ----------------

        static async Task Chat(HttpContext ctx)
        {
            var body = await ReadJson(ctx);
            if (body == null)
            {
                await Reply(ctx, 400, new { error = "Invalid JSON body" });
                return;
            }
            var request = body.Value;
            string message = Text(request, "message") ?? "";
            ctx.Response.ContentType = "text/event-stream";
            ctx.Response.Headers.CacheControl = "no-cache";
            async Task Send(string name, object data)
            {
                await ctx.Response.WriteAsync("event: " + name + "\ndata: " + JsonSerializer.Serialize(data, Json) + "\n\n");
                await ctx.Response.Body.FlushAsync();
                await Task.Delay(EventDelayMs);
            }

            await Send("start", new { model = "stand-in" });
            if (message.Length > MaxMessageLength)
            {
                await Send("error", new { message = $"Die Nachricht ist zu lang (höchstens {MaxMessageLength} Zeichen).", type = "invalid_request" });
                return;
            }
            await Send("status", new { message = "Antwort wird erstellt" });
            bool useRag = !Flag(request, "skip_rag") && message.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length > 3;
            await Send("rag_decision", new { use_rag = useRag });

            bool speak = Flag(request, "tts_enabled");
            bool spoke = false;
            var segments = BuildReply(request, message);
            for (int s = 0; s < segments.Count; s++)
            {
                if (s > 0) await Send("message_end", new { });
                for (int i = 0; i < segments[s].Count; i++)
                {
                    string sentence = segments[s][i];
                    string streamed = s == 0 && i == 0 ? sentence : " " + sentence;
                    for (int at = 0; at < streamed.Length; at += ChunkLength)
                        await Send("chunk", new { content = streamed.Substring(at, Math.Min(ChunkLength, streamed.Length - at)) });
                    if (!speak) continue;
                    var (spoken, marks) = Speech(sentence);
                    if (spoken.Length == 0) continue;
                    await Send("audio_chunk", new { audio = Convert.ToBase64String(Tone(spoken)), sentence = spoken, function_marks = marks });
                    spoke = true;
                }
            }
            if (spoke) await Send("audio_complete", new { });
        }

        /// <summary>
        /// The reply's segments (each a list of sentences). A request that offers recallable contexts and carries no
        /// runtime context gets only the recall of the first; a question is first answered by a short "thinking"
        /// segment; the answer repeats the message, counts the history, quotes the runtime context, and points at
        /// the objects (of the context or its slices' object list) or fires the trigger events of the context (world, tools or
        /// runtime context) that the message names.
        /// </summary>
        static List<List<string>> BuildReply(JsonElement request, string message)
        {
            var segments = new List<List<string>>();
            string runtime = Text(request, "runtime_context");
            string recall = runtime == null ? FirstRecallKey(request) : null;
            if (recall != null)
            {
                segments.Add(new List<string> { $"[[recall_context:KEY={recall}]]" });
                return segments;
            }
            message = message.Trim();
            if (message.EndsWith("?")) segments.Add(new List<string> { "Einen Moment, ich denke nach." });

            var answer = new List<string> { $"Du hast „{message}“ gesagt." };
            int history = request.TryGetProperty("history", out var h) && h.ValueKind == JsonValueKind.Array ? h.GetArrayLength() : 0;
            if (history > 0) answer.Add($"Wir haben schon {history} Nachrichten gewechselt.");
            if (runtime != null) answer.Add($"Dazu weiß ich: {Shorten(runtime, 80)}");
            string objects = request.TryGetProperty("context_slices", out var slices) && slices.ValueKind == JsonValueKind.Object ? Text(slices, "object_list") : null;
            string context = (Text(request, "world") ?? "") + "\n" + (Text(request, "local_function_tools") ?? "") + "\n" + (runtime ?? "") + "\n" + objects;
            foreach (Match m in ObjectLine.Matches(context))
                if (Names(message, m)) answer.Add($"Schau, [[point:target={m.Groups["id"].Value}]]dort ist {m.Groups["name"].Value}.");
            foreach (Match m in TriggerTag.Matches(context))
                if (Names(message, m)) answer.Add($"Gut, [[trigger_event:target={m.Groups["id"].Value}]]ich löse {Decode(m.Groups["name"].Value)} aus.");
            segments.Add(answer);
            return segments;
        }

        static bool Names(string message, Match m) =>
            message.IndexOf(m.Groups["id"].Value, StringComparison.OrdinalIgnoreCase) >= 0 ||
            (m.Groups["name"].Value.Length > 0 && message.IndexOf(Decode(m.Groups["name"].Value), StringComparison.OrdinalIgnoreCase) >= 0);

        static string Decode(string xmlAttribute) => System.Net.WebUtility.HtmlDecode(xmlAttribute);

        static string FirstRecallKey(JsonElement request)
        {
            if (!request.TryGetProperty("recallable_contexts", out var list) || list.ValueKind != JsonValueKind.Array) return null;
            foreach (var entry in list.EnumerateArray())
                if (entry.ValueKind == JsonValueKind.Object && Text(entry, "key") is string key) return key;
            return null;
        }

        static string Shorten(string s, int max)
        {
            s = Regex.Replace(s.Trim(), @"\s+", " ");
            return s.Length <= max ? s : s.Substring(0, max) + " …";
        }

        /// <summary>The sentence as spoken (markup removed) and a speech mark per inline call, at its place in the speech.</summary>
        static (string spoken, object[] marks) Speech(string sentence)
        {
            var spoken = new StringBuilder();
            var calls = new List<(int at, string call)>();
            int last = 0;
            foreach (Match m in Markup.Matches(sentence))
            {
                spoken.Append(sentence, last, m.Index - last);
                calls.Add((spoken.Length, m.Value));
                last = m.Index + m.Length;
            }
            spoken.Append(sentence, last, sentence.Length - last);
            float duration = Duration(spoken.ToString());
            var marks = calls.Select(c => (object)new { time_seconds = duration * c.at / Math.Max(1, spoken.Length), function_call = c.call }).ToArray();
            return (spoken.ToString(), marks);
        }

        // ---------------- /tts ----------------

        static async Task Tts(HttpContext ctx)
        {
            var body = await ReadJson(ctx);
            string text = body == null ? null : Text(body.Value, "text");
            if (string.IsNullOrWhiteSpace(text))
            {
                await Reply(ctx, 400, new { error = "Text cannot be empty" });
                return;
            }
            await Reply(ctx, 200, new { audio = Convert.ToBase64String(Tone(text)), text, success = true });
        }

        // ---------------- /transcribe ----------------

        static async Task Transcribe(HttpContext ctx)
        {
            if (!ctx.Request.HasFormContentType)
            {
                await Reply(ctx, 400, new { error = "Expected a multipart form with an audio file", success = false });
                return;
            }
            var form = await ctx.Request.ReadFormAsync();
            var file = form.Files["audio"];
            double? seconds = null;
            if (file != null)
            {
                using var data = new MemoryStream();
                await file.CopyToAsync(data);
                seconds = WavSeconds(data.ToArray());
            }
            if (seconds == null)
            {
                await Reply(ctx, 400, new { error = "The audio part is not a 16-bit PCM WAV file", success = false });
                return;
            }
            int whole = (int)Math.Round(seconds.Value, MidpointRounding.AwayFromZero);
            await Reply(ctx, 200, new { text = $"Ich habe {NumberWord(whole)} {(whole == 1 ? "Sekunde" : "Sekunden")} lang gesprochen.", success = true });
        }

        /// <summary>The length of a PCM WAV file's data, or null when it is not one.</summary>
        static double? WavSeconds(byte[] wav)
        {
            if (wav.Length < 12 || Encoding.ASCII.GetString(wav, 0, 4) != "RIFF" || Encoding.ASCII.GetString(wav, 8, 4) != "WAVE") return null;
            int byteRate = 0;
            for (int pos = 12; pos + 8 <= wav.Length;)
            {
                string id = Encoding.ASCII.GetString(wav, pos, 4);
                int size = BitConverter.ToInt32(wav, pos + 4);
                if (size < 0) return null;
                if (id == "fmt " && pos + 20 <= wav.Length)
                {
                    if (BitConverter.ToInt16(wav, pos + 8) != 1) return null;
                    byteRate = BitConverter.ToInt32(wav, pos + 16);
                }
                else if (id == "data") return byteRate > 0 ? (double)Math.Min(size, wav.Length - pos - 8) / byteRate : (double?)null;
                pos += 8 + size + (size & 1);
            }
            return null;
        }

        static readonly string[] Numbers = { "null", "eine", "zwei", "drei", "vier", "fünf", "sechs", "sieben", "acht", "neun", "zehn",
            "elf", "zwölf", "dreizehn", "vierzehn", "fünfzehn", "sechzehn", "siebzehn", "achtzehn", "neunzehn", "zwanzig" };
        static string NumberWord(int n) => n >= 0 && n < Numbers.Length ? Numbers[n] : n.ToString(CultureInfo.InvariantCulture);

        // ---------------- Audio and JSON ----------------

        /// <summary>Speech stands in as time: a quarter second plus 50 ms per character, at most 8 s.</summary>
        static float Duration(string spoken) => Math.Min(8f, 0.25f + 0.05f * spoken.Length);

        /// <summary>A 220 Hz tone as long as the text would take to say, as raw 16-bit little-endian mono PCM at 24 kHz.</summary>
        static byte[] Tone(string spoken)
        {
            int samples = (int)(Duration(spoken) * SampleRate);
            int fade = SampleRate / 100;
            var pcm = new byte[samples * 2];
            for (int i = 0; i < samples; i++)
            {
                double envelope = Math.Min(1.0, Math.Min(i, samples - 1 - i) / (double)fade);
                short v = (short)(Math.Sin(2 * Math.PI * 220 * i / SampleRate) * 0.25 * envelope * short.MaxValue);
                pcm[i * 2] = (byte)v;
                pcm[i * 2 + 1] = (byte)(v >> 8);
            }
            return pcm;
        }

        static async Task<JsonElement?> ReadJson(HttpContext ctx)
        {
            try
            {
                using var doc = await JsonDocument.ParseAsync(ctx.Request.Body);
                return doc.RootElement.ValueKind == JsonValueKind.Object ? doc.RootElement.Clone() : (JsonElement?)null;
            }
            catch (JsonException) { return null; }
        }

        /// <summary>A string field; null, "" and a missing field all count as not set.</summary>
        static string Text(JsonElement obj, string name) =>
            obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String && v.GetString().Length > 0 ? v.GetString() : null;

        static bool Flag(JsonElement obj, string name) => obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
    }

    /// <summary>Counts each user's requests per endpoint within a sliding window.</summary>
    sealed class UsageLimits
    {
        readonly int max, windowSeconds;
        readonly Dictionary<string, Queue<DateTime>> uses = new Dictionary<string, Queue<DateTime>>();

        public UsageLimits(int max, int windowSeconds) { this.max = max; this.windowSeconds = windowSeconds; }

        /// <summary>Null when the request may go ahead (it is counted); otherwise the 429 body.</summary>
        public object TryUse(string limitName, string user)
        {
            lock (uses)
            {
                var now = DateTime.UtcNow;
                if (!uses.TryGetValue(limitName + "/" + user, out var times)) uses[limitName + "/" + user] = times = new Queue<DateTime>();
                while (times.Count > 0 && (now - times.Peek()).TotalSeconds >= windowSeconds) times.Dequeue();
                if (times.Count < max)
                {
                    times.Enqueue(now);
                    return null;
                }
                var reset = times.Count > 0 ? times.Peek().AddSeconds(windowSeconds) : now.AddSeconds(windowSeconds);
                return new
                {
                    error = $"Das Limit von {max} Anfragen ist erreicht.",
                    type = "user_limit",
                    scope = "user",
                    limit_name = limitName,
                    max,
                    window_seconds = windowSeconds,
                    current = times.Count,
                    retry_after_seconds = (int)Math.Ceiling((reset - now).TotalSeconds),
                    reset_at = reset.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)
                };
            }
        }
    }
}
