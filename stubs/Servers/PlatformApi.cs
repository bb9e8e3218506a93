// Stand-in for the platform API under /platform (paths from the client's own endpoint table): sign-in by e-mail code and event code, profile, rooms, workspaces, templates, media, learning records, journal, tracking.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using Melritec.Spaces.Platform;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;

namespace Servers
{
    /// <summary>
    /// The platform the app's SpacesPlatformClient talks to, with a base URL of
    /// http://127.0.0.1:PORT/platform/. Requests carry "Authorization: Token X": a token issued by
    /// a sign-in, or the guest token (Platform:GuestToken), which sees the first organisation's
    /// public things. Replies are JSON objects with the keys the client reads; a refusal carries
    /// a "message" (400 wrong input, 401 not signed in, 403 not allowed, 404 unknown id or code).
    /// </summary>
    public static class PlatformApi
    {
        public const string Prefix = "/platform";

        static readonly JsonSerializerOptions Json = new JsonSerializerOptions { IncludeFields = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        // A 1×1 grey PNG, the thumbnail of every room.
        static readonly byte[] ThumbnailPng = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==");

        enum Access { Anyone, Guest, User }

        /// <summary>One request: its form (empty when it has none), query, route id and who sent it.</summary>
        sealed class Call
        {
            public HttpContext ctx;
            public IFormCollection form;
            public PlatformStore.User user;
            public string Id => ctx.Request.RouteValues["id"] as string;
            public string Query(string name) => ctx.Request.Query[name].ToString();
            public string Form(string name) => form.TryGetValue(name, out StringValues v) ? v.ToString() : null;
            public bool FormFlag(string name) => Form(name) == "true" || Form(name) == "1";
            public int FormInt(string name) => int.TryParse(Form(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : 0;
            public string BaseUrl => $"{ctx.Request.Scheme}://{ctx.Request.Host}{Prefix}/";
        }

        /// <summary>A reply: JSON, or raw bytes with their type (and a download file name).</summary>
        sealed class Reply
        {
            public int status = 200;
            public object body;
            public byte[] bytes;
            public string contentType, fileName;
        }

        static Reply Ok(object body) => new Reply { body = body };
        static Reply Refuse(int status, string message) => new Reply { status = status, body = new { message } };
        static Reply NotFound(string what) => Refuse(404, what + " not found.");
        static Reply File(byte[] bytes, string type, string fileName = null) => new Reply { bytes = bytes, contentType = type, fileName = fileName };

        public static void Map(WebApplication app)
        {
            var store = app.Services.GetRequiredService<PlatformStore>();
            var group = app.MapGroup(Prefix);
            void On(string method, string path, Access access, Func<Call, Reply> handler) =>
                group.MapMethods(path, new[] { method }, (RequestDelegate)(ctx => Handle(ctx, store, access, handler)));

            On("GET", PlatformEndpoints.AppUser, Access.User, c => Ok(new { app_user = AppUser(store, c.user) }));
            On("PUT", PlatformEndpoints.AppUser, Access.User, c => UpdateAppUser(store, c));
            On("GET", PlatformEndpoints.ValidateAppUser, Access.User, c => Ok(new { app_user = new { username = c.Query("username").Trim(), unique_username = store.UniqueName(c.Query("unique_username"), c.user) } }));
            On("POST", PlatformEndpoints.SwitchOrganization, Access.User, c => SwitchOrganization(store, c));
            On("POST", PlatformEndpoints.Register, Access.Guest, c => Register(store, c));
            On("POST", PlatformEndpoints.FinishRegistration, Access.Guest, c => FinishRegistration(store, c));
            On("POST", PlatformEndpoints.EventLogin, Access.Guest, c => EventLogin(store, c));
            On("POST", PlatformEndpoints.Logout, Access.Guest, c => Logout(store, c));
            On("GET", PlatformEndpoints.FindUsers, Access.User, c => FindUsers(store, c));

            On("GET", PlatformEndpoints.Content, Access.Guest, c => Content(store, c));
            On("GET", PlatformEndpoints.Templates, Access.Guest, c => Ok(new { templates = store.Templates }));
            On("GET", PlatformEndpoints.Workspaces, Access.Guest, c => Ok(new { workspaces = WorkspaceList(store, c.user, c.Query("shared") == "1").Select(w => Workspace(store, w)).ToArray() }));
            On("POST", PlatformEndpoints.Workspaces, Access.User, c => CreateWorkspace(store, c));
            On("GET", PlatformEndpoints.Workspace, Access.Guest, c => WithWorkspace(store, c, false, w => Ok(WorkspaceReply(store, w))));
            On("PUT", PlatformEndpoints.Workspace, Access.User, c => WithWorkspace(store, c, true, w => UpdateWorkspace(store, c, w)));
            On("DELETE", PlatformEndpoints.Workspace, Access.User, c => WithWorkspace(store, c, true, w => { store.Workspaces.Remove(w); return Ok(new { message = "Workspace deleted." }); }));
            On("PUT", PlatformEndpoints.WorkspaceAccess, Access.User, c => WithWorkspace(store, c, true, w => UpdateAccess(store, c, w)));
            On("POST", PlatformEndpoints.WorkspaceInviteCode, Access.User, c => WithWorkspace(store, c, true, w => { w.invite_code = PlatformStore.NewCode(6); return Ok(new { workspace = Workspace(store, w) }); }));
            On("GET", PlatformEndpoints.WorkspaceSnapshot, Access.Guest, c => WithWorkspace(store, c, false, w => File(Encoding.UTF8.GetBytes(w.snapshot ?? "{\"data\":[]}"), "application/json")));
            On("POST", PlatformEndpoints.WorkspaceSnapshot, Access.User, c => WithWorkspace(store, c, false, w => { w.snapshot = c.Form("snapshot"); w.updated_at = PlatformStore.Now(); return Ok(new { message = "Workspace saved." }); }));
            On("GET", PlatformEndpoints.InviteCode, Access.Guest, c => CheckInviteCode(store, c));
            // The bytes served are a short UTF-8 text naming the id, not a loadable asset bundle.
            On("GET", PlatformEndpoints.AssetBundle, Access.Anyone, c => store.HasAssetBundle(c.Id) ? File(Encoding.UTF8.GetBytes("stand-in asset bundle " + c.Id), "application/octet-stream") : NotFound("Asset bundle"));
            On("GET", PlatformEndpoints.AssetBundleThumbnail, Access.Guest, c => store.HasAssetBundle(c.Id)
                ? Ok(new { thumbnail_url = c.BaseUrl + PlatformEndpoints.WithId(PlatformEndpoints.AssetBundleThumbnailImage, c.Id) }) : NotFound("Asset bundle"));
            On("GET", PlatformEndpoints.AssetBundleThumbnailImage, Access.Anyone, c => store.HasAssetBundle(c.Id) ? File(ThumbnailPng, "image/png") : NotFound("Asset bundle"));

            On("GET", PlatformEndpoints.Media, Access.Guest, c => Ok(new { media_objects = store.Media.Where(m => m.owner_uuid == c.user?.uuid || (m.is_public && m.org == OrgOf(store, c.user).id)).ToArray() }));
            On("POST", PlatformEndpoints.Media, Access.User, c => CreateMedium(store, c));
            On("PUT", PlatformEndpoints.Medium, Access.User, c => WithMedium(store, c, true, m => { m.is_public = c.FormFlag("is_public"); m.updated_at = PlatformStore.Now(); return Ok(new { media_object = m }); }));
            On("GET", PlatformEndpoints.MediumUrl, Access.Guest, c => WithMedium(store, c, false, m => Ok(new { media_file_url = c.BaseUrl + PlatformEndpoints.WithId(PlatformEndpoints.MediumFile, m.identifier) })));
            On("GET", PlatformEndpoints.MediumFile, Access.Anyone, c => store.MediumById(c.Id) is PlatformStore.Medium m ? File(m.file, m.mime_type) : NotFound("Medium"));
            On("GET", PlatformEndpoints.MediumThumbnail, Access.Guest, c => WithMedium(store, c, false, m => Ok(new
            {
                thumbnail_url = m.preview != null ? c.BaseUrl + PlatformEndpoints.WithId(PlatformEndpoints.MediumPreview, m.identifier)
                    : m.mime_type.StartsWith("image/") ? c.BaseUrl + PlatformEndpoints.WithId(PlatformEndpoints.MediumFile, m.identifier) : null
            })));
            On("POST", PlatformEndpoints.MediumPreview, Access.User, c => WithMedium(store, c, true, m => SetPreview(c, m)));
            On("GET", PlatformEndpoints.MediumPreview, Access.Anyone, c => store.MediumById(c.Id)?.preview is byte[] png ? File(png, "image/png") : NotFound("Preview"));

            On("GET", PlatformEndpoints.LearningRecords, Access.Guest, c => Ok(new { learning_records = c.user == null ? new PlatformStore.LearningRecord[0]
                : store.LearningRecords.Where(r => r.Key.Item1 == c.user.uuid && r.Key.Item2 == c.Query("location")).Select(r => r.Value).ToArray() }));
            On("POST", PlatformEndpoints.LearningRecords, Access.User, c => StoreLearningRecord(store, c));
            On("DELETE", PlatformEndpoints.LearningRecords, Access.User, c => DeleteLearningRecords(store, c));
            // A user who never saved a journal gets none (null), which the app takes as an empty journal it may save.
            On("GET", PlatformEndpoints.EventJournal, Access.User, c => Ok(new { journal = store.Journals.TryGetValue(c.user.uuid, out var j) ? j : null }));
            On("PUT", PlatformEndpoints.EventJournal, Access.User, c => { store.Journals[c.user.uuid] = new PlatformStore.Journal { title = c.Form("title"), JSON = c.Form("JSON") }; return Ok(new { message = "Journal saved." }); });
            On("GET", PlatformEndpoints.EventJournalExport, Access.User, c => store.Journals.TryGetValue(c.user.uuid, out var j)
                ? File(Pdf(j.title, j.JSON), "application/pdf", (string.IsNullOrEmpty(j.title) ? "Journal" : j.title) + ".pdf") : NotFound("Journal"));
            On("POST", PlatformEndpoints.TalritroTracking, Access.Anyone, c => Track(store, c));
            // The avatar files the avatar loader (005 RPM_AvatarLoader) asks for under the base URL.
            On("GET", "avatars/{id}", Access.Anyone, c => Avatar(c.Id));
        }

        static async Task Handle(HttpContext ctx, PlatformStore store, Access access, Func<Call, Reply> handler)
        {
            var call = new Call { ctx = ctx, form = ctx.Request.HasFormContentType ? await ctx.Request.ReadFormAsync() : FormCollection.Empty };
            Reply reply;
            lock (store)
            {
                string header = ctx.Request.Headers.Authorization.ToString();
                string token = header.StartsWith("Token ") ? header.Substring(6) : null;
                call.user = store.UserOfToken(token);
                bool guest = token != null && token == store.GuestToken;
                if (access == Access.User && call.user == null)
                    reply = Refuse(401, guest ? "Please sign in first." : "Invalid token.");
                else if (access == Access.Guest && call.user == null && !guest)
                    reply = Refuse(401, "Invalid token.");
                else
                    reply = handler(call);
            }

            ctx.Response.StatusCode = reply.status;
            if (reply.bytes != null)
            {
                ctx.Response.ContentType = reply.contentType;
                if (reply.fileName != null)
                    ctx.Response.Headers.ContentDisposition = $"attachment; filename=\"{reply.fileName}\"";
                await ctx.Response.Body.WriteAsync(reply.bytes);
                return;
            }
            ctx.Response.ContentType = "application/json; charset=utf-8";
            await ctx.Response.WriteAsync(JsonSerializer.Serialize(reply.body, Json));
        }

        // ---------------- Users and sign-in ----------------

        static PlatformStore.Org OrgOf(PlatformStore store, PlatformStore.User user) => user == null ? store.DefaultOrg : store.OrgById(user.org);

        static object AppUser(PlatformStore store, PlatformStore.User user)
        {
            var org = OrgOf(store, user);
            var ev = store.Events.FirstOrDefault(e => e.code == user.event_code);
            return new
            {
                user.uuid, user.username, user.unique_username, user.email, user.rpm_avatar_id,
                org_name = org.name, org_identifier = org.id, org.campus_identifier,
                // An event user belongs to the event's organisation only.
                member_organizations = ev == null ? store.Orgs.Select(o => o.name).ToArray() : new[] { org.name },
                event_user = ev == null ? null : new
                {
                    user.event_role,
                    event_room_token = ev.code.ToLowerInvariant(),
                    event_campus_workspace_identifier = "",
                    event_campus_asset_bundle_identifier = "",
                    event_locations = org.content
                }
            };
        }

        static Reply UpdateAppUser(PlatformStore store, Call c)
        {
            string unique = c.Form("unique_username");
            if (unique != null)
            {
                string normalised = store.UniqueName(unique, c.user);
                if (normalised != unique.Trim().ToLowerInvariant())
                    return Refuse(400, "This ID is not available.");
                c.user.unique_username = normalised;
            }
            if (c.Form("username") is string name) c.user.username = name.Trim();
            if (c.Form("rpm_avatar_id") is string avatar) c.user.rpm_avatar_id = avatar;
            return Ok(new { app_user = AppUser(store, c.user) });
        }

        static Reply SwitchOrganization(PlatformStore store, Call c)
        {
            var org = store.Orgs.FirstOrDefault(o => o.name == c.Form("org_name"));
            if (org == null || c.user.event_code != null)
                return NotFound("Organisation");
            c.user.org = org.id;
            return Ok(new { app_user = AppUser(store, c.user) });
        }

        static Reply Register(PlatformStore store, Call c)
        {
            string email = c.Form("email")?.Trim();
            if (string.IsNullOrEmpty(email) || !email.Contains('@'))
                return Refuse(400, "Please enter a valid e-mail address.");
            store.IssueRegistrationCode(email);
            return Ok(new { message = $"A confirmation code was sent to {email}." });
        }

        static Reply FinishRegistration(PlatformStore store, Call c)
        {
            string code = c.Form("registration_key")?.Trim().ToUpperInvariant() ?? "";
            if (!store.RegistrationCodes.TryGetValue(code, out string email))
                return Refuse(400, "The code is not valid. Please check the e-mail or request a new code.");
            store.RegistrationCodes.Remove(code);
            var user = store.Users.FirstOrDefault(u => u.email == email) ?? store.NewUser(email, store.DefaultOrg.id);
            return Ok(new { message = "Registration complete.", token = store.IssueToken(user), app_user = AppUser(store, user) });
        }

        static Reply EventLogin(PlatformStore store, Call c)
        {
            var ev = store.Events.FirstOrDefault(e => e.code == c.Form("event_code")?.Trim().ToUpperInvariant());
            if (ev == null)
                return NotFound("Event");
            string username = c.Form("username")?.Trim();
            if (string.IsNullOrEmpty(username) || !ev.loginCodes.TryGetValue(c.Form("login_code")?.Trim().ToUpperInvariant() ?? "", out string role))
                return Refuse(400, "Name or login code is not valid for this event.");
            var user = store.NewUser("", ev.org);
            user.username = username;
            user.unique_username = store.UniqueName(username, user);
            user.event_code = ev.code;
            user.event_role = role;
            user.talritro_jwt = "jwt." + Guid.NewGuid().ToString("N");
            return Ok(new { message = $"Welcome to {ev.name}.", token = store.IssueToken(user), talritro_jwt = user.talritro_jwt, app_user = AppUser(store, user) });
        }

        static Reply Logout(PlatformStore store, Call c)
        {
            if (c.user != null)
            {
                string header = c.ctx.Request.Headers.Authorization.ToString();
                foreach (var token in store.Tokens.Where(t => t.Value == c.user.uuid && (c.FormFlag("all_devices") || "Token " + t.Key == header)).Select(t => t.Key).ToList())
                    store.Tokens.Remove(token);
            }
            return Ok(new { message = "Logged out." });
        }

        static Reply FindUsers(PlatformStore store, Call c)
        {
            string search = c.Query("search").Trim().ToLowerInvariant();
            var found = search.Length == 0 ? new PlatformStore.User[0] : store.Users.Where(u => u.org == c.user.org && u.event_code == null
                && (u.username.ToLowerInvariant().Contains(search) || u.unique_username.Contains(search))).Take(20).ToArray();
            return Ok(new { app_users = found.Select(u => new { u.uuid, u.username, u.unique_username }).ToArray() });
        }

        // ---------------- Rooms and workspaces ----------------

        static Reply Content(PlatformStore store, Call c)
        {
            var org = OrgOf(store, c.user);
            var content = org.content.Select(x => new
            {
                x.identifier, x.locationName, x.assetBundleName, x.loadMode, x.description, x.singleUserOnly,
                total_completion = c.user != null && store.LearningRecords.TryGetValue((c.user.uuid, x.identifier, "total_completion"), out var r) ? r : null
            }).ToArray();
            return Ok(new
            {
                content,
                workspaces = WorkspaceList(store, c.user, false).Concat(WorkspaceList(store, c.user, true)).Select(w => Workspace(store, w)).ToArray(),
                org_name = org.name, org_id = org.id,
                startRoomAssetBundleName = "", startRoomLoadMode = 0
            });
        }

        /// <summary>Own and public workspaces of the user's organisation, or (shared) those others gave the user access to.</summary>
        static IEnumerable<PlatformStore.Workspace> WorkspaceList(PlatformStore store, PlatformStore.User user, bool shared)
        {
            string org = OrgOf(store, user).id;
            return shared
                ? store.Workspaces.Where(w => user != null && w.owner_uuid != user.uuid && w.access.Contains(user.uuid))
                : store.Workspaces.Where(w => w.org == org && ((user != null && w.owner_uuid == user.uuid) || w.is_public));
        }

        static bool MayEnter(PlatformStore.Workspace w, PlatformStore.User user) =>
            w.is_public || (user != null && (w.owner_uuid == user.uuid || w.access.Contains(user.uuid)));

        static object Workspace(PlatformStore store, PlatformStore.Workspace w)
        {
            var owner = store.UserByUuid(w.owner_uuid);
            return new
            {
                w.identifier, w.name, w.description, w.asset_bundle_identifier, w.asset_bundle_access_key, w.owner_uuid,
                owner_username = owner?.username, owner_unique_username = owner?.unique_username, w.is_public, w.invite_code, w.updated_at
            };
        }

        static object WorkspaceReply(PlatformStore store, PlatformStore.Workspace w) => new
        {
            workspace = Workspace(store, w),
            app_users = w.access.Select(store.UserByUuid).Where(u => u != null).Select(u => new { u.uuid, u.username, u.unique_username }).ToArray()
        };

        /// <summary>The workspace of the path, if the caller may see it (or, ownerOnly, change it).</summary>
        static Reply WithWorkspace(PlatformStore store, Call c, bool ownerOnly, Func<PlatformStore.Workspace, Reply> then)
        {
            var w = store.WorkspaceById(c.Id);
            if (w == null)
                return NotFound("Workspace");
            if (ownerOnly ? w.owner_uuid != c.user?.uuid : !MayEnter(w, c.user))
                return Refuse(403, "You have no access to this workspace.");
            return then(w);
        }

        static Reply CreateWorkspace(PlatformStore store, Call c)
        {
            string template = c.Form("asset_bundle_identifier") ?? "";
            bool custom = template == "custom";
            if (!custom && !store.Templates.Any(t => t.asset_bundle_identifier == template))
                return NotFound("Template");
            if (string.IsNullOrWhiteSpace(c.Form("name")))
                return Refuse(400, "Please name the workspace.");
            var w = new PlatformStore.Workspace
            {
                identifier = Guid.NewGuid().ToString(), name = c.Form("name").Trim(), description = c.Form("description") ?? "",
                // A custom workspace gets a bundle of its own, uploaded with its access key.
                asset_bundle_identifier = custom ? "custom-" + PlatformStore.NewCode(8).ToLowerInvariant() : template,
                owner_uuid = c.user.uuid, org = c.user.org, updated_at = PlatformStore.Now()
            };
            if (custom)
                w.asset_bundle_access_key = PlatformStore.NewCode(16);
            store.Workspaces.Add(w);
            return Ok(new { workspace = Workspace(store, w) });
        }

        static Reply UpdateWorkspace(PlatformStore store, Call c, PlatformStore.Workspace w)
        {
            if (c.Form("name") is string name) w.name = name;
            if (c.Form("description") is string description) w.description = description;
            if (c.Form("is_public") != null) w.is_public = c.FormFlag("is_public");
            w.updated_at = PlatformStore.Now();
            return Ok(new { workspace = Workspace(store, w) });
        }

        static Reply UpdateAccess(PlatformStore store, Call c, PlatformStore.Workspace w)
        {
            static IEnumerable<string> List(string value) => (value ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            foreach (string uuid in List(c.Form("add_users")))
            {
                if (store.UserByUuid(uuid) == null)
                    return NotFound("User " + uuid);
                if (uuid != w.owner_uuid)
                    w.access.Add(uuid);
            }
            foreach (string uuid in List(c.Form("remove_users")))
                w.access.Remove(uuid);
            w.updated_at = PlatformStore.Now();
            return Ok(WorkspaceReply(store, w));
        }

        /// <summary>A signed-in user who brings a workspace's invite code gets access to it.</summary>
        static Reply CheckInviteCode(PlatformStore store, Call c)
        {
            string code = c.Query("code").Trim().ToUpperInvariant();
            var w = code.Length == 0 ? null : store.Workspaces.FirstOrDefault(x => x.invite_code == code);
            if (w == null)
                return Refuse(404, "This invite code is not valid.");
            if (c.user != null && c.user.uuid != w.owner_uuid)
                w.access.Add(c.user.uuid);
            return Ok(new { workspace = Workspace(store, w) });
        }

        // ---------------- Media ----------------

        static Reply WithMedium(PlatformStore store, Call c, bool ownerOnly, Func<PlatformStore.Medium, Reply> then)
        {
            var m = store.MediumById(c.Id);
            if (m == null)
                return NotFound("Medium");
            bool owner = m.owner_uuid == c.user?.uuid;
            if (ownerOnly ? !owner : !(owner || (m.is_public && m.org == OrgOf(store, c.user).id)))
                return Refuse(403, "You have no access to this medium.");
            return then(m);
        }

        static Reply CreateMedium(PlatformStore store, Call c)
        {
            byte[] bytes = Bytes(c.form.Files["file"]);
            if (bytes == null || bytes.Length == 0)
                return Refuse(400, "The upload holds no file.");
            var m = new PlatformStore.Medium
            {
                identifier = Guid.NewGuid().ToString("N"), name = c.Form("name") ?? c.form.Files["file"].FileName, description = "",
                mime_type = MimeType(bytes), owner_uuid = c.user.uuid, org = c.user.org, updated_at = PlatformStore.Now(), file = bytes
            };
            store.Media.Add(m);
            return Ok(new { media_object = m });
        }

        static Reply SetPreview(Call c, PlatformStore.Medium m)
        {
            byte[] png = Bytes(c.form.Files["preview_image"]);
            if (png == null || MimeType(png) != "image/png")
                return Refuse(400, "The preview must be a PNG image.");
            m.preview = png;
            return Ok(new { message = "Preview saved." });
        }

        static byte[] Bytes(IFormFile file)
        {
            if (file == null) return null;
            using var data = new MemoryStream();
            file.CopyTo(data);
            return data.ToArray();
        }

        /// <summary>The type the file's first bytes show.</summary>
        static string MimeType(byte[] b)
        {
            bool Starts(params byte[] sig) => b.Length >= sig.Length && sig.Select((x, i) => b[i] == x).All(x => x);
            if (Starts(0x89, (byte)'P', (byte)'N', (byte)'G')) return "image/png";
            if (Starts(0xFF, 0xD8, 0xFF)) return "image/jpeg";
            if (Starts((byte)'%', (byte)'P', (byte)'D', (byte)'F')) return "application/pdf";
            if (Starts((byte)'g', (byte)'l', (byte)'T', (byte)'F')) return "model/gltf-binary";
            return "application/octet-stream";
        }

        // ---------------- Learning records, journal, tracking ----------------

        static Reply StoreLearningRecord(PlatformStore store, Call c)
        {
            string location = c.Form("location"), key = c.Form("key");
            if (string.IsNullOrEmpty(location) || string.IsNullOrEmpty(key))
                return Refuse(400, "A learning record needs a location and a key.");
            var record = new PlatformStore.LearningRecord
            {
                key = key, completed = c.FormFlag("completed"), score = c.FormInt("score"), max_score = c.FormInt("max_score"),
                custom_bool = c.FormFlag("custom_bool"), custom_int = c.FormInt("custom_int"), custom_string = c.Form("custom_string") ?? "",
                custom_float = float.TryParse(c.Form("custom_float"), NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : 0f
            };
            store.LearningRecords[(c.user.uuid, location, key)] = record;
            return Ok(new { learning_records = new[] { record } });
        }

        static Reply DeleteLearningRecords(PlatformStore store, Call c)
        {
            string location = c.Query("location"), key = c.Query("key");
            if (string.IsNullOrEmpty(location))
                return Refuse(400, "Deleting learning records needs a location.");
            foreach (var k in store.LearningRecords.Keys.Where(k => k.Item1 == c.user.uuid && k.Item2 == location && (key.Length == 0 || k.Item3 == key)).ToList())
                store.LearningRecords.Remove(k);
            return Ok(new { message = "Learning records deleted." });
        }

        static Reply Track(PlatformStore store, Call c)
        {
            var user = store.Users.FirstOrDefault(u => u.talritro_jwt != null && u.talritro_jwt == c.Form("jwt"));
            if (user == null)
                return Refuse(401, "Invalid tracking token.");
            if (string.IsNullOrEmpty(c.Form("room")) || string.IsNullOrEmpty(c.Form("action")))
                return Refuse(400, "A tracking event needs a room and an action.");
            store.Tracking.Add(new PlatformStore.TrackingEvent
            {
                user = user.uuid, room = c.Form("room"), action = c.Form("action"), task = c.Form("task") ?? "",
                points = c.FormInt("points"), max_points = c.FormInt("max_points"), trys = c.FormInt("trys")
            });
            return Ok(new { message = "Tracking event recorded." });
        }

        /// <summary>A one-page PDF with the title and the journal's text.</summary>
        /// <summary>
        /// An avatar id of the avatar service's form (24 lower case letters and digits, or 6 capitals and digits) has
        /// a full-body avatar: its model "ID.glb" (a GLB with the armature node), its metadata "ID.json" and its
        /// render "ID.png".
        /// </summary>
        static Reply Avatar(string file)
        {
            string id = Path.GetFileNameWithoutExtension(file), ext = Path.GetExtension(file);
            if (!System.Text.RegularExpressions.Regex.IsMatch(id, "^([a-z0-9]{24}|[A-Z0-9]{6})$"))
                return NotFound("Avatar");
            switch (ext)
            {
                case ".glb":
                    // The model served is a binary glTF 2.0 with only a JSON chunk: one scene
                    // named after the id and one node named Armature, with no meshes, buffers,
                    // skins or materials. Every well-formed id gets this same shell, whereas the
                    // avatar service serves each avatar's own full model.
                    var json = Encoding.UTF8.GetBytes($"{{\"asset\":{{\"version\":\"2.0\"}},\"scenes\":[{{\"name\":\"{id}\",\"nodes\":[0]}}],\"nodes\":[{{\"name\":\"Armature\"}}]}}");
                    int padded = (json.Length + 3) / 4 * 4;
                    var glb = new byte[20 + padded];
                    Encoding.ASCII.GetBytes("glTF").CopyTo(glb, 0);
                    BitConverter.GetBytes(2u).CopyTo(glb, 4);
                    BitConverter.GetBytes((uint)glb.Length).CopyTo(glb, 8);
                    BitConverter.GetBytes((uint)padded).CopyTo(glb, 12);
                    BitConverter.GetBytes(0x4E4F534Au).CopyTo(glb, 16);
                    for (int i = json.Length; i < padded; i++) glb[20 + i] = (byte)' ';
                    json.CopyTo(glb, 20);
                    return File(glb, "model/gltf-binary");
                // Every avatar gets the same fixed metadata whatever its id, whereas the avatar
                // service describes each avatar's own body type and outfit.
                case ".json": return File(Encoding.UTF8.GetBytes("{\"bodyType\":\"fullbody\",\"outfitGender\":\"masculine\"}"), "application/json");
                // The render is the same 1×1 grey image used for room thumbnails for every avatar,
                // not a picture of that avatar.
                case ".png": return File(ThumbnailPng, "image/png");
                default: return NotFound("Avatar file");
            }
        }

        static byte[] Pdf(string title, string text)
        {
            static string Escape(string s) => new string((s ?? "").Select(ch => ch < 32 || ch > 126 ? '?' : ch).ToArray()).Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
            var lines = new List<string> { title ?? "Journal" };
            for (string rest = text ?? ""; rest.Length > 0 && lines.Count < 60; rest = rest.Length > 90 ? rest.Substring(90) : "")
                lines.Add(rest.Length > 90 ? rest.Substring(0, 90) : rest);
            string stream = "BT /F1 10 Tf 40 800 Td 14 TL " + string.Concat(lines.Select(l => $"({Escape(l)}) Tj T* ")) + "ET";
            var objects = new[]
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
                $"<< /Length {stream.Length} >>\nstream\n{stream}\nendstream",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>"
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Length; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
            foreach (int offset in offsets)
                pdf.Append($"{offset:D10} 00000 n \n");
            pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }
    }
}
