/*
 * Holds feature switches from serialized config as categories of features, each feature with named
 * clients carrying a version range. Lookups are by exact name and return null when the list or
 * entry is missing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace QuanoRen.Core.Config.Feature
{
	// Feature gating by category, feature and client with a version range per client.
	[Serializable]
	public class FeatureConfig
	{
		public List<Category> categories;

		public Category GetCategory(string categoryName)
		{
			return categories?.FirstOrDefault(category => category.name == categoryName);
		}
		
		/// <summary>
		/// Requires the Jig category and its StaleProtection feature to both be enabled, plus a
		/// workshop client with a version range. The app version then passes unless
		/// JigUtilities.CompareVersion returns -1 against min; max is never consulted.
		/// </summary>
		public bool IsSUPAllowed()
		{
			var jigCategory = GetCategory("Jig");
			if (jigCategory == null || jigCategory.enabled is false) return false;
			var stalenessProtection = jigCategory.GetFeature("StaleProtection");
			if (stalenessProtection == null || stalenessProtection.enabled is false) return false;
			var range = stalenessProtection.GetClient("workshop")?.versionRange;
			if (range == null)
				return false;
			return JigUtilities.CompareVersion(Application.version, range.min) != -1;
		}

		[Serializable]
		public class Category
		{
			public string name;
			public bool enabled;
			public List<SubFeature> features;

			public SubFeature GetFeature(string featureName)
			{
				return features?.FirstOrDefault(feature => feature.name == featureName);
			}

			[Serializable]
			public class SubFeature
			{
				public string name;
				public bool enabled;
				public List<Client> clients;

				public Client GetClient(string clientName)
				{
					return clients?.FirstOrDefault(client => client.name == clientName);
				}

				[Serializable]
				public class Client
				{
					public string name;
					public VersionRange versionRange;

					[Serializable]
					public class VersionRange
					{
						public string min;
						public string max;
					}
				}
			}
		}
	}
}
