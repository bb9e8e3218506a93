// Stand-in for the platform's data: organisations, their rooms and templates, users and sign-in, workspaces, media, learning records, journals, tracking events; in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Configuration;

namespace Servers
{
    /// <summary>
    /// What the platform stand-in holds. Organisations, their rooms (locations) and the workspace
    /// templates are built in; everything else comes from what clients post. Codes the platform
    /// would send out (registration codes by e-mail, the codes of an event) are written to the
    /// console and kept here. Settings: Platform:GuestToken (default "guest-token"), Platform:DemoToken (a demo user's token and workspace "demo-workspace").
    /// Callers lock on the store while they read or change it.
    /// </summary>
    public sealed class PlatformStore
    {
        public sealed class Org
        {
            public string id, name, campus_identifier;
            public List<Content> content = new List<Content>();
        }

        public sealed class Content
        {
            public string identifier, locationName, assetBundleName, description;
            public int loadMode = 2; // AssetBundleLoader.LoadMode.OnlinePlatform
            public bool singleUserOnly;
        }

        public sealed class Template
        {
            public string name, description, asset_bundle_identifier;
        }

        public sealed class User
        {
            public string uuid, email, username = "", unique_username = "", rpm_avatar_id = "", org, event_role, event_code, talritro_jwt;
        }

        public sealed class Event
        {
            public string code, name, org;
            /// <summary>Login code → the role it gives.</summary>
            public Dictionary<string, string> loginCodes = new Dictionary<string, string>();
        }

        public sealed class Workspace
        {
            public string identifier, name, description, asset_bundle_identifier, asset_bundle_access_key, owner_uuid, org, invite_code, updated_at, snapshot;
            public bool is_public;
            public HashSet<string> access = new HashSet<string>();
        }

        public sealed class Medium
        {
            public string identifier, name, description, mime_type, owner_uuid, org, updated_at;
            public bool is_public;
            [JsonIgnore] public byte[] file, preview;
        }

        public sealed class LearningRecord
        {
            public string key, custom_string;
            public bool completed, custom_bool;
            public int score, max_score, custom_int;
            public float custom_float;
        }

        public sealed class Journal
        {
            public string title, JSON;
        }

        public sealed class TrackingEvent
        {
            public string user, room, action, task;
            public int points, max_points, trys;
        }

        public readonly string GuestToken;
        public readonly List<Org> Orgs = new List<Org>();
        public readonly List<Template> Templates = new List<Template>();
        public readonly List<User> Users = new List<User>();
        public readonly Dictionary<string, string> Tokens = new Dictionary<string, string>();          // token → user uuid
        public readonly Dictionary<string, string> RegistrationCodes = new Dictionary<string, string>(); // code → e-mail
        public readonly List<Event> Events = new List<Event>();
        public readonly List<Workspace> Workspaces = new List<Workspace>();
        public readonly List<Medium> Media = new List<Medium>();
        /// <summary>(user, location, key) → record.</summary>
        public readonly Dictionary<(string, string, string), LearningRecord> LearningRecords = new Dictionary<(string, string, string), LearningRecord>();
        public readonly Dictionary<string, Journal> Journals = new Dictionary<string, Journal>();  // user uuid → journal
        public readonly List<TrackingEvent> Tracking = new List<TrackingEvent>();

        public PlatformStore(IConfiguration configuration)
        {
            GuestToken = configuration.GetSection("Platform").GetValue("GuestToken", "guest-token");

            var campus = new Org { id = "melritec", name = "Melritec Campus", campus_identifier = "campus" };
            campus.content.Add(new Content { identifier = "lab", locationName = "Labor", assetBundleName = "lab", description = "Elektrolabor mit Schaltschrank" });
            campus.content.Add(new Content { identifier = "workshop", locationName = "Werkstatt", assetBundleName = "workshop", description = "Übungswerkstatt für eine Person", singleUserOnly = true });
            var partner = new Org { id = "partner", name = "Partner School", campus_identifier = "partner-campus" };
            partner.content.Add(new Content { identifier = "gallery", locationName = "Galerie", assetBundleName = "gallery", description = "Ausstellungsraum" });
            Orgs.Add(campus);
            Orgs.Add(partner);
            Templates.Add(new Template { name = "Seminarraum", description = "Raum mit Whiteboard und Medienwand", asset_bundle_identifier = "seminar-room" });
            Templates.Add(new Template { name = "Ausstellung", description = "Halle für Poster und Modelle", asset_bundle_identifier = "exhibition-hall" });

            var demo = new Event { code = NewCode(6), name = "Demo Event", org = campus.id };
            foreach (var role in new[] { "participant", "moderator", "host" })
                demo.loginCodes[NewCode(4)] = role;
            Events.Add(demo);
            Console.WriteLine($"Platform stand-in: event \"{demo.name}\" has the code {demo.code}; login codes: "
                + string.Join(", ", demo.loginCodes.Select(c => c.Value + " " + c.Key)));

            // A signed-in user with one workspace for scripted runs (setting Platform:DemoToken): the token is theirs.
            string demoToken = configuration.GetSection("Platform").GetValue<string>("DemoToken", null);
            if (!string.IsNullOrEmpty(demoToken))
            {
                var user = NewUser("demo@example.com", campus.id);
                user.username = "Demo";
                user.unique_username = "demo";
                Tokens[demoToken] = user.uuid;
                Workspaces.Add(new Workspace { identifier = "demo-workspace", name = "Demo", description = "", asset_bundle_identifier = "seminar-room", owner_uuid = user.uuid, org = campus.id, updated_at = Now() });
            }
        }

        public Org DefaultOrg => Orgs[0];
        public Org OrgById(string id) => Orgs.FirstOrDefault(o => o.id == id) ?? DefaultOrg;
        public User UserByUuid(string uuid) => Users.FirstOrDefault(u => u.uuid == uuid);
        public Workspace WorkspaceById(string id) => Workspaces.FirstOrDefault(w => w.identifier == id);
        public Medium MediumById(string id) => Media.FirstOrDefault(m => m.identifier == id);

        /// <summary>The user a token belongs to; null for the guest token or an unknown one.</summary>
        public User UserOfToken(string token) => token != null && Tokens.TryGetValue(token, out var uuid) ? UserByUuid(uuid) : null;

        public string IssueToken(User user)
        {
            string token = Guid.NewGuid().ToString("N");
            Tokens[token] = user.uuid;
            return token;
        }

        /// <summary>A code the platform sends to the address; the latest one per address counts.</summary>
        public string IssueRegistrationCode(string email)
        {
            foreach (var old in RegistrationCodes.Where(c => c.Value == email).Select(c => c.Key).ToList())
                RegistrationCodes.Remove(old);
            string code = NewCode(6);
            RegistrationCodes[code] = email;
            Console.WriteLine($"Platform stand-in: registration code for {email}: {code}");
            return code;
        }

        public User NewUser(string email, string org)
        {
            var user = new User { uuid = Guid.NewGuid().ToString(), email = email, org = org };
            Users.Add(user);
            return user;
        }

        /// <summary>Lower case letters, digits, '_', '.', '-' (spaces become '_'); a number is added while another user has it.</summary>
        public string UniqueName(string wanted, User self)
        {
            var chars = (wanted ?? "").Trim().ToLowerInvariant().Replace(' ', '_').Where(c => char.IsLetterOrDigit(c) || c == '_' || c == '.' || c == '-').ToArray();
            string name = new string(chars);
            if (name.Length == 0)
                return "";
            string candidate = name;
            for (int n = 2; Users.Any(u => u != self && u.unique_username == candidate); n++)
                candidate = name + "_" + n;
            return candidate;
        }

        /// <summary>Rooms, templates, workspaces and campuses have bundles.</summary>
        public bool HasAssetBundle(string id)
        {
            return Orgs.Any(o => o.campus_identifier == id || o.content.Any(c => c.identifier == id || c.assetBundleName == id))
                || Templates.Any(t => t.asset_bundle_identifier == id)
                || Workspaces.Any(w => w.asset_bundle_identifier == id);
        }

        public static string Now() => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");

        public static string NewCode(int length)
        {
            const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            return new string(Enumerable.Range(0, length).Select(_ => alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)]).ToArray());
        }
    }
}
