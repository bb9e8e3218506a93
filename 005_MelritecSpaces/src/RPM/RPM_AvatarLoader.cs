/*
 * Turns an avatar id or URL into a model URL on the server named in the customization settings,
 * then loads either the 3D model or a rendered portrait through the Ready Player Me loaders.
 * GetAvatar and GetPortrait first classify the input with DoesIDMatchRPMPattern and reject
 * anything that matches neither code form. On a match, AssembleRPM_AvatarURL extracts the id with
 * IsolateAvatarID and builds the .glb URL. Model loads are awaited and counted in a static counter
 * that every instance shares and that isBusy reports. Portrait loads are only started here and
 * finish later through the caller's callbacks.
 */
using System;
using Cysharp.Threading.Tasks;
using ReadyPlayerMe.Core;
using UnityEngine;
using System.Text.RegularExpressions;
using System.Threading;

namespace Melritec.Spaces.RPM
{
    public class RPM_AvatarLoader
    {
        /// <summary>
        /// Not anchored, so it matches any run of 24 lowercase letters or digits anywhere in the
        /// input, which lets a full URL pass as well as a bare id.
        /// </summary>
        const string RPM_LONGCODE_PATTERN = @"[a-z0-9]{24}";
        /// <summary>
        /// Anchored at both ends, so the whole input must be exactly six uppercase letters or
        /// digits: "ABC123" matches, but "abc123" and "ABC1234" do not.
        /// </summary>
        const string RPM_SHORTCODE_PATTERN = @"^[A-Z0-9]{6}$";


        const string glbFileExtension = ".glb";
        const string pngFileExtension = ".png";

        public CancellationTokenSource cancelTokenSource = new CancellationTokenSource();

        // Number of avatar loads currently in flight.
        static int activeLoadCount;
        /// <summary>
        /// Because the counter is static, this is true while any loader instance is awaiting a
        /// model load, not just this one.
        /// </summary>
        public static bool isBusy => activeLoadCount > 0;

        private static string defaultRPMDomain()
        {
            // The base URL is joined with no separator, so it needs its own trailing slash; a base
            // of "X/" gives "X/avatars/".
            return Melritec.Spaces.Utils.Singleton<Spaces.Customization.CustomizationLoader>.Instance.customizationSetting.ServerBaseURL + "avatars/";
        }

        /// <summary>
        /// Returns null when the id matches neither pattern. Otherwise it returns whatever the core
        /// loader produced, which may carry no Avatar after a failed load, so callers check both.
        /// </summary>
        public async UniTask<CompletionEventArgs> GetAvatar(string avatarID, Lod lod = Lod.Medium, TextureAtlas textureQuality = TextureAtlas.Medium)
        {

            CompletionEventArgs returnValue = null;
            CODEMATCH avatarCodeType = DoesIDMatchRPMPattern(avatarID);

            if ((avatarCodeType == CODEMATCH.LONGCODE) || (avatarCodeType == CODEMATCH.SHORTCODE))
            {
                returnValue = await LoadAvatar_RPMCore(
                    AssembleRPM_AvatarURL(IsolateAvatarID(avatarID)), lod, textureQuality);
                if ((returnValue == null) || (returnValue.Avatar == null))
                {
                    Debug.LogWarning("Did not get Avatar.");
                }

                else
                {
                    // The prefix is applied only after a successful load, and it makes the object
                    // easy to spot in the scene hierarchy.
                    returnValue.Avatar.name = "RPM Custom Avatar: " + returnValue.Avatar.name;
                }
            }

            else
            {
                Debug.LogError("Avatar ID does not match known id pattern. ID: " + avatarID);
            }

            return returnValue;
        }

        /// <summary>
        /// Example: a short code "ABC123" with base "X/" gives "X/avatars/ABC123.glb". A full URL
        /// is reduced to its 24-character id first, so both input forms produce the same URL shape.
        /// </summary>
        public static string AssembleRPM_AvatarURL(string avatarID)
        {
            return defaultRPMDomain() + IsolateAvatarID(avatarID) + glbFileExtension;
        }


        /// <summary>
        /// Results arrive only through the callbacks. A built-in thumbnail is delivered before this
        /// method returns, while a rendered portrait arrives later from the loader's events.
        /// </summary>
        public void GetPortrait(string avatarID, Action<Sprite> callbackOnSuccess, Action callbackOnFail)
        {

            CODEMATCH avatarCodeType = DoesIDMatchRPMPattern(avatarID);

            if ((avatarCodeType == CODEMATCH.LONGCODE) || (avatarCodeType == CODEMATCH.SHORTCODE))
            {

                // 1. Try built-in thumbnail (fastest — no network)
                var builtIn = AvatarController.BuiltInAvatarById(avatarID);
                if (builtIn.thumbnail != null)
                {
                    callbackOnSuccess(builtIn.thumbnail);
                    return;
                }

                // 2. Render from RPM
                LoadPortrait_RPMCore(AssembleRPM_AvatarURL(avatarID), callbackOnSuccess, callbackOnFail);
            }

            else
            {
                Debug.LogWarning("Avatar ID does not match known id pattern. ID: " + avatarID);
                callbackOnFail?.Invoke();
            }
        }

        /// <summary>
        /// The handlers only record or log the outcome. If completion never fires, avatarArgs stays
        /// the fresh instance created below, and that instance is what GetAvatar receives.
        /// </summary>
        async UniTask<CompletionEventArgs> LoadAvatar_RPMCore(string avatarURL, Lod lod = Lod.High, TextureAtlas textureQuality = TextureAtlas.High)
        {
            Debug.Log("LoadAvatar_RPMCore: " + avatarURL);

            var avatarArgs = new CompletionEventArgs();
            var failureArgs = new FailureEventArgs();

            var loader = new AvatarObjectLoader(true);
            loader.AvatarConfig.Lod = lod;
            loader.AvatarConfig.TextureAtlas = textureQuality;

            void onCompletedHandler(object sender, CompletionEventArgs args)
            {
                Debug.Log("LoadAvatar_RPMCore done.");
                avatarArgs = args;
            }

            void onfailedHandler(object sender, FailureEventArgs args)
            {
                Debug.LogError("LoadAvatar_RPMCore failed: " + args.Message + "(" + args.Type + ")");
            }

            loader.OnCompleted += onCompletedHandler;
            loader.OnFailed += onfailedHandler;

            // The counter is raised before the await and lowered in finally, so isBusy falls back
            // even if the load throws. The handlers are detached in the same place so the loader
            // keeps no reference to these local functions.
            activeLoadCount++;

            try
            {
                await loader.LoadAvatarAsync(avatarURL); //wait for RPM to load the avatar
            }
            finally
            {
                activeLoadCount--;
                loader.OnCompleted -= onCompletedHandler;
                loader.OnFailed -= onfailedHandler;
            }
            return avatarArgs;
        }

        void LoadPortrait_RPMCore(string avatarURL, Action<Sprite> callbackOnSuccess, Action callbackOnFail)
        {
            Debug.Log("LoadPortrait_RPMCore Portrait URL: " + avatarURL);

            var portaitLoader = new AvatarRenderLoader();

            Texture2D tex = null;
            portaitLoader.OnCompleted += (Texture2D args) =>
            {
                Debug.Log("RPM Portrait Loader OnCompleted");
                tex = args;
                // The sprite covers the whole texture, with its pivot at the centre.
                Sprite returnSprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(.5f, .5f));
                callbackOnSuccess?.Invoke(returnSprite);
            };

            // Progress logging is throttled to at most about once per second. With events at times
            // 0.4, 1.2, 1.9 and 2.3, only the ones at 1.2 and 2.3 are logged.
            float lastProgressLogTime = 0f;
            Action<float, string> onProgressChangeHandler = (float progress, string whateverstring) =>
            {
                if (Time.time > lastProgressLogTime + 1f)
                {
                    Debug.Log("Downloading portrait..." + (progress * 100f).ToString("F0") + "% from URL: " + avatarURL);
                    lastProgressLogTime = Time.time;
                }
            };

            portaitLoader.ProgressChanged += onProgressChangeHandler;


            portaitLoader.OnFailed += (FailureType failureType, string message) =>
            {
                Debug.LogError("RPM Portrait Loader Failed: " + failureType + ", " + message);
                callbackOnFail?.Invoke();
            };

            Debug.Log("LoadPortrait_RPMCore LoadRender");
            // This call returns at once; the handlers above fire later with either the texture or
            // a failure.
            portaitLoader.LoadRender(avatarURL, AvatarRenderScene.FullBodyPostureTransparent);

        }

        /// <summary>
        /// The long form is tested first, so any input containing a 24-character lowercase run
        /// counts as LONGCODE even if it also contains other text. Null or empty input gives
        /// NO_MATCH.
        /// </summary>
        public static CODEMATCH DoesIDMatchRPMPattern(string avatarID)
        {
            if (!string.IsNullOrEmpty(avatarID))
            {
                if (Regex.Match(avatarID, RPM_LONGCODE_PATTERN).Success)
                {
                    return CODEMATCH.LONGCODE;
                }

                if (Regex.Match(avatarID, RPM_SHORTCODE_PATTERN).Success)
                {
                    return CODEMATCH.SHORTCODE;
                }

            }

            return CODEMATCH.NO_MATCH;
        }

        /// <summary>
        /// Uses the same order as DoesIDMatchRPMPattern. For example, a 30-character lowercase run
        /// yields only its first 24 characters, because the long pattern matches exactly 24
        /// starting at the leftmost position.
        /// </summary>
        public static string IsolateAvatarID(string url)
        {
            if (url == null)
            {
                return "";
            }

            Match match = Regex.Match(url, RPM_LONGCODE_PATTERN);

            if (match.Success)
            {
                return match.Value;
            }

            match = Regex.Match(url, RPM_SHORTCODE_PATTERN);

            if (match.Success)
            {
                return match.Value;
            }

            return "";

        }

        public enum CODEMATCH { NO_MATCH = 0, SHORTCODE = 1, LONGCODE = 2 }

    }

}
