using Fusion;
using UnityEngine;

namespace Melritec.Spaces.Clara.Networking
{
    /// <summary>
    /// Networked object that represents a text message from Clara.
    /// Contains the message content, sender info, and zone identifier.
    /// </summary>
    public class ClaraNetMessageObject : NetworkBehaviour
    {
        // ===== Networked Properties =====

        /// <summary>
        /// The zone this message belongs to (typically the user's ID).
        /// </summary>
        [Networked]
        public NetworkString<_32> ZoneId { get; set; }

        /// <summary>
        /// Message index within the zone for ordering.
        /// </summary>
        [Networked]
        public int MessageIndex { get; set; }

        /// <summary>
        /// True if this is a user message, false if it's from Clara.
        /// </summary>
        [Networked]
        public NetworkBool IsFromUser { get; set; }

        /// <summary>
        /// Display name of the sender.
        /// </summary>
        [Networked]
        public NetworkString<_64> SenderName { get; set; }

        /// <summary>
        /// The message content.
        /// </summary>
        [Networked]
        public NetworkString<_512> Content { get; set; }

        /// <summary>
        /// Overflow storage for content exceeding 512 chars.
        /// </summary>
        [Networked]
        public NetworkString<_512> ContentOverflow { get; set; }

        /// <summary>
        /// True if this message contains a speakable audio clip that proxy clients should play.
        /// </summary>
        [Networked]
        public NetworkBool IsSpeechClip { get; set; }

        // ===== Methods =====

        /// <summary>
        /// Gets the full message content by concatenating Content and ContentOverflow.
        /// </summary>
        public string GetFullContent()
        {
            // Text longer than 512 characters is split across Content and ContentOverflow, so the
            // combined limit is 1024; any overflow text is appended after the main part.
            string main = Content.ToString();
            string overflow = ContentOverflow.ToString();
            // An empty overflow returns the main part on its own.
            if (!string.IsNullOrEmpty(overflow))
            {
                return main + overflow;
            }
            return main;
        }
    }
}
