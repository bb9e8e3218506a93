namespace Melritec.Spaces.Platform
{
    /// <summary>
    /// The platform API's paths, relative to the client's base URL (which ends in "/"). One table for
    /// both sides: SpacesPlatformClient builds its request URLs from it, and the stand-in server in
    /// stubs/Servers compiles this same file to map its routes. "{id}" is the path's identifier.
    /// </summary>
    internal static class PlatformEndpoints
    {
        // Account and sign-in
        public const string AppUser = "app_user/";                      // GET, PUT {username, unique_username, rpm_avatar_id}
        public const string ValidateAppUser = "app_user/validate/";     // GET ?username=&unique_username=
        public const string SwitchOrganization = "app_user/switch_org/"; // POST {org_name}
        public const string Register = "register/";                     // POST {email}: a code is sent to the address
        public const string FinishRegistration = "register/finish/";    // POST {registration_key}
        public const string EventLogin = "event_login/";                // POST {event_code, username, login_code}
        public const string Logout = "logout/";                         // POST {all_devices}
        public const string FindUsers = "app_users/";                   // GET ?search=

        // Content, workspaces and templates
        public const string Content = "content/";                       // GET
        public const string Workspaces = "workspaces/";                 // GET ?shared=0|1, POST {name, description, asset_bundle_identifier}
        public const string Workspace = "workspaces/{id}/";             // GET, PUT {name, description, is_public}, DELETE
        public const string WorkspaceAccess = "workspaces/{id}/access/"; // PUT {add_users, remove_users} (comma separated uuids)
        public const string WorkspaceInviteCode = "workspaces/{id}/invite_code/"; // POST
        public const string WorkspaceSnapshot = "workspaces/{id}/snapshot/"; // GET (the stored JSON), POST {snapshot}
        public const string InviteCode = "invite_code/";                // GET ?code=
        public const string Templates = "templates/";                   // GET
        public const string AssetBundle = "asset_bundles/{id}";         // GET: the bundle file
        public const string AssetBundleThumbnail = "asset_bundles/{id}/thumbnail/"; // GET ?width=&height=
        public const string AssetBundleThumbnailImage = "asset_bundles/{id}/thumbnail.png"; // GET: the image

        // Media
        public const string Media = "media/";                           // GET, POST multipart {file, name}
        public const string Medium = "media/{id}/";                     // PUT {is_public}
        public const string MediumUrl = "media/{id}/url/";              // GET
        public const string MediumFile = "media/{id}/file";             // GET: the uploaded bytes
        public const string MediumThumbnail = "media/{id}/thumbnail/";  // GET
        public const string MediumPreview = "media/{id}/preview/";      // POST multipart {preview_image}, GET: the image

        // Progress, journal, tracking
        public const string LearningRecords = "learning_records/";      // GET ?location=, POST {location, key, ...}, DELETE ?location=&key=
        public const string EventJournal = "event_journal/";            // GET, PUT {title, JSON}
        public const string EventJournalExport = "event_journal/export/"; // GET: PDF with Content-Disposition
        public const string TalritroTracking = "talritro/tracking/";    // POST {room, action, task, points, max_points, trys, jwt}

        /// <summary>The path with its "{id}" replaced by the escaped identifier.</summary>
        public static string WithId(string path, string id)
        {
            return path.Replace("{id}", System.Uri.EscapeDataString(id ?? ""));
        }
    }
}
