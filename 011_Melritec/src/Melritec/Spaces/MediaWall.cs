using System.Collections.Generic;
using System;
using UnityEngine;
using UnityEngine.Serialization;

namespace Melritec.Spaces
{
	[DisallowMultipleComponent]
	[RequireComponent(typeof(SpacesNetworkIdentity))]
	public class MediaWall : MonoBehaviour
	{
		public List<MediaContent> mediaContent = new List<MediaContent>();

		[Tooltip("Radius um die MediaWall herum, innerhalb dessen der Nutzer den Content der MediaWall lokal betrachten kann.")]
		[FormerlySerializedAs("activityRadius")]
		public float activationRadius = 6.5f;

		public enum ContentType { VIDEO, IMAGE }
		
		[Serializable]
		public class MediaContent
		{
			public ContentType type;

			[Tooltip("URL or Spaces-MediaID")]
			public string fileURL = "";

			public bool IsURL()
			{
				return fileURL.StartsWith("http://", System.StringComparison.OrdinalIgnoreCase) ||
				       fileURL.StartsWith("https://", System.StringComparison.OrdinalIgnoreCase);
			}
			
			public bool IsMediaID()
			{
				// An empty fileURL is neither a URL nor a media ID, so both checks return false
				// for "".
				return !string.IsNullOrEmpty(fileURL) && !IsURL();
			}
		}
	}
}
