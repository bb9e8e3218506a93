using System;

namespace Melritec.Spaces.SDK
{
	/// <summary>
	/// Room state the Spaces app shares with the content: the app reports when a room starts loading and when it is
	/// fully loaded (single-user room ready, or the multi-user connection established); content listens to the events.
	/// </summary>
	public static class SpacesHelper
	{
		public static event Action OnRoomLoadingStarted;
		public static event Action OnRoomFullyLoaded;
		/// <summary>Raised with the new language code ("en", "de") when the app's language changes.</summary>
		public static event Action<string> OnLanguageChanged;
		/// <summary>Content asks the app to reload the current room.</summary>
		public static event Action OnReloadRoomCallback;

		public static bool IsRoomFullyLoaded { get; private set; }

		public static void NotifyRoomLoadingStarted()
		{
			IsRoomFullyLoaded = false;
			OnRoomLoadingStarted?.Invoke();
		}

		public static void NotifyRoomFullyLoaded()
		{
			IsRoomFullyLoaded = true;
			OnRoomFullyLoaded?.Invoke();
		}

		/// <summary>Reports the app's new language code to the content.</summary>
		public static void NotifyLanguageChanged(string languageCode)
		{
			OnLanguageChanged?.Invoke(languageCode);
		}
	}
}
