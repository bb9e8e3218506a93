// Stand-in for the lobby service under /lobby: multi-user sessions that clients create, list, join, keep alive and leave; in memory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;

namespace Servers
{
    /// <summary>
    /// The lobby the app's Lobby.ServerCommunication calls with a base URL of
    /// http://127.0.0.1:PORT/lobby/ (its API_* paths). Replies are JSON objects whose keys match
    /// its fields exactly (it parses with JsonUtility). A client that sends no keep-alive within
    /// Lobby:TimeoutSeconds (default 60) is dropped, and a session ends with its last client.
    /// </summary>
    public static class LobbyApi
    {
        public const string Prefix = "/lobby";

        sealed class Session
        {
            public string session_code, room_name, title;
            public int org_id = -1;
        }

        sealed class Client
        {
            public int client_id;
            public Session session;
            public DateTime lastSeen;
        }

        public static void Map(WebApplication app)
        {
            var timeout = TimeSpan.FromSeconds(app.Configuration.GetSection("Lobby").GetValue("TimeoutSeconds", 60));
            var sessions = new List<Session>();
            var clients = new List<Client>();
            int nextClient = 0;
            var group = app.MapGroup(Prefix);

            // Ends the sessions of clients that were not kept alive.
            void Expire()
            {
                clients.RemoveAll(c => DateTime.UtcNow - c.lastSeen > timeout);
                sessions.RemoveAll(s => !clients.Any(c => c.session == s));
            }

            object Join(Session session)
            {
                var client = new Client { client_id = ++nextClient, session = session, lastSeen = DateTime.UtcNow };
                clients.Add(client);
                return new { client.client_id, session.room_name, session.session_code, session.title };
            }

            group.MapGet("sessions/", ctx => Locked(ctx, sessions, () =>
            {
                Expire();
                bool byOrg = int.TryParse(ctx.Request.Query["org_id"], NumberStyles.Integer, CultureInfo.InvariantCulture, out int org);
                return (200, new { sessions = sessions.Where(s => !byOrg || s.org_id == org).Select(s => new { s.session_code, s.room_name, s.title }).ToArray() });
            }));
            group.MapPost("sessions/new", async ctx =>
            {
                var form = await Form(ctx);
                await Locked(ctx, sessions, () =>
                {
                    if (string.IsNullOrEmpty(form("room_name")))
                        return (400, new { message = "A session needs a room name." });
                    var session = new Session { session_code = PlatformStore.NewCode(4), room_name = form("room_name"), title = form("title") ?? "" };
                    if (int.TryParse(form("org_id"), out int org)) session.org_id = org;
                    sessions.Add(session);
                    return (200, Join(session));
                });
            });
            group.MapPost("sessions/join", async ctx =>
            {
                var form = await Form(ctx);
                await Locked(ctx, sessions, () =>
                {
                    Expire();
                    var session = sessions.FirstOrDefault(s => s.session_code == form("session_code")?.Trim().ToUpperInvariant());
                    return session == null ? (404, new { message = "Unknown session code." }) : (200, Join(session));
                });
            });
            group.MapPost("sessions/keep_alive", async ctx =>
            {
                var form = await Form(ctx);
                await Locked(ctx, sessions, () =>
                {
                    var client = clients.FirstOrDefault(c => c.client_id.ToString(CultureInfo.InvariantCulture) == form("client_id"));
                    if (client == null)
                        return (404, new { message = "Unknown client." });
                    client.lastSeen = DateTime.UtcNow;
                    return (200, (object)new { message = "ok" });
                });
            });
            group.MapPost("sessions/leave", async ctx =>
            {
                var form = await Form(ctx);
                await Locked(ctx, sessions, () =>
                {
                    int removed = clients.RemoveAll(c => c.client_id.ToString(CultureInfo.InvariantCulture) == form("client_id"));
                    sessions.RemoveAll(s => !clients.Any(c => c.session == s));
                    return removed == 0 ? (404, new { message = "Unknown client." }) : (200, (object)new { message = "ok" });
                });
            });
        }

        static async Task<Func<string, string>> Form(HttpContext ctx)
        {
            var form = ctx.Request.HasFormContentType ? await ctx.Request.ReadFormAsync() : FormCollection.Empty;
            return name => form.TryGetValue(name, out var v) ? v.ToString() : null;
        }

        static async Task Locked(HttpContext ctx, object gate, Func<(int status, object body)> handler)
        {
            (int status, object body) reply;
            lock (gate) reply = handler();
            ctx.Response.StatusCode = reply.status;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            await ctx.Response.WriteAsync(JsonSerializer.Serialize(reply.body));
        }
    }
}
