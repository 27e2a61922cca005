/*
 * Keeps jig metadata records in a list and thumbnail sprites in a string-keyed dictionary, and
 * looks records up by scanning the list for the first Id match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Serialization;

namespace QuanoRen
{
	// This class maintains the latest version of JigPaths and thumb nails.

	[Serializable]
	public class AppData
	{
		public List<JigMetaData> JigList;
		public Dictionary<string, Sprite> JigThumbnails;

		public AppData()
		{
			JigList = new List<JigMetaData>();
			JigThumbnails = new Dictionary<string, Sprite>();
		}

		public JigMetaData GetJig(string id)
		{
			return JigList.FirstOrDefault(j => j.Id == id);
		}

		/// <summary>
		/// Only the first record with a matching Id is removed, and an unknown id changes nothing.
		/// </summary>
		public void RemoveJig(string id)
		{
			var jig = JigList.FirstOrDefault(j => j.Id == id);
			if (jig != null)
			{
				JigList.Remove(jig);
			}
		}
	}
}
