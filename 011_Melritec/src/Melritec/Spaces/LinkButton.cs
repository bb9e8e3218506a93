/*
 * Stores the inspector settings for a button that opens a web page: whether it is a flat UI
 * element or a 3D world object, the page URL, the label text, and whether the background and label
 * are shown and in which colors. The class has no methods, so it only holds these values.
 */
using UnityEngine;

namespace Melritec.Spaces
{
	public class LinkButton : MonoBehaviour
	{

		[Tooltip("Darstellung des Buttons als World- oder UI-Element. Bitte wählen Sie das passende Prefab, damit die Vorschau dazu passt.")]
		public ButtonType type = ButtonType._2D;

		[Space(20)]
		[Tooltip("Geben sie hier an, welche Internetseite der Knopf öffnen soll.")]
		[Space]
		public string url;

		[Space]
		[Tooltip("Dies ist die Beschriftung der Schaltfläche.")]
		public string label;

		[Tooltip("Deaktivieren Sie diese Eigenschaft, um die eigentliche Schaltfläche unsichtbar zu machen.")]
		[Space]
		public bool useBackground = true;

		[Tooltip("Dies ist die Farbe der Schaltfläche.")]
		public Color backgroundColor = new Color(0.20392157f, 0.28627452f, 0.6039216f);

		[Tooltip("Deaktivieren sie diese Eigenschaft, um die Beschriftung auszublenden.")]
		public bool useLabel = true;

		[Tooltip("Dies ist die Farbe der Beschriftung")]
		public Color labelColor = Color.white;

		/// <summary>Wählen Sie hier, ob sie einen dreidimensionalen Knopf in der Welt oder einen zweidimensionalen Knopf auf einer Fläche erstellen wollen.</summary>
		public enum ButtonType
		{
			/// <summary>
			/// The leading underscore is required because a C# identifier cannot start with a
			/// digit.
			/// </summary>
			_2D,
			_3D
		}
	}
}
