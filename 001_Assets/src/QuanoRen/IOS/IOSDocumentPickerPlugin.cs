/*
 * An empty plugin class plus a component carrying three public filter settings.
 */
using UnityEngine;

namespace QuanoRen.IOS
{
	public class IOSDocumentPickerPlugin{}

	public class IOSDocumentFilterOptions : MonoBehaviour
	{
		public int MaxFileSize;
		public int MaxImageResolution;
		public string AllowedExtensions;
	}
}
