/*
 * Pricing data as serializable sets, each a named, dated group of tiers with seat, size, storage
 * and jig limits and their checkout and extra-seat prices. Callers pick a set by newest offer date
 * or by name, then pick a tier by its fixed name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuanoRen.Core.Config.Pricing
{
	// Per-tier pricing config: sets of tiers with per-tier metadata (displayName,
	// seats, model size, storage limits) and prices with Stripe priceId strings.
	[Serializable]
	public class PricingConfig
	{
		public List<Set> sets;

		/// <summary>
		/// Scans every set, keeping the one with the latest dateOfferedFrom. A missing or
		/// unparsable date falls back to DateTime.MinValue, so it ranks earliest. Because the
		/// comparison is &gt;=, a tie goes to the later set in the list, so all-undated sets return
		/// the last one. Null or empty sets give null.
		/// </summary>
		public Set GetLatestSet()
		{
			if (sets != null && sets.Count > 0)
			{
				var latest = sets[0];
				foreach (var set in sets)
				{
					DateTime.TryParse(set.dateOfferedFrom, out var setDateOfferedFrom);
					if (setDateOfferedFrom == default(DateTime))
						setDateOfferedFrom = DateTime.MinValue.ToUniversalTime();
					DateTime.TryParse(latest.dateOfferedFrom, out var latestDateOfferedFrom);
					if (latestDateOfferedFrom == default(DateTime))
						latestDateOfferedFrom = DateTime.MinValue.ToUniversalTime();
					if (setDateOfferedFrom.ToUniversalTime() >= latestDateOfferedFrom.ToUniversalTime())
						latest = set;
				}
				return latest;
			}
			return null;
		}

		/// <summary>
		/// Only the argument is lowercased, so "Team" matches a set named "team" but not one named
		/// "Team". The first match in list order is returned.
		/// </summary>
		public Set GetSet(string tier)
		{
			if (tier.IsNullOrEmpty()) return null;
			tier = tier.ToLower();
			if (sets != null && sets.Count > 0)
			{
				foreach (var set in sets)
					if (set.name == tier)
						return set;
			}

			return null;
		}
		
		[Serializable]
		public class Set
		{
			public string name;
			public string dateOfferedFrom;
			public List<Tier> tiers;

			public Tier GetFreeTier()
			{
				return tiers?.FirstOrDefault(tier => tier.name == "free");
			}

			public Tier GetStarterTier()
			{
				return tiers?.FirstOrDefault(tier => tier.name == "team");
			}

			public Tier GetOrgTier()
			{
				return tiers?.FirstOrDefault(tier => tier.name == "organization");
			}
		}

		[Serializable]
		public class Tier
		{
			public static string INTERVAL_MONTH = "month";
			public static string INTERVAL_YEAR = "year";
			public string name = "-";
			public string displayName = "-";
			public int seatsIncluded = -1;
			public int modelUploadMaxSizeMB = -1;
			public int teamStorageLimitMB = -1;
			public int maxJigs = -1;
			public string maxJigsCountPer;
			public int viewJigStepMax;
			public List<InitialCheckoutPrice> initialCheckoutPrices;
			public List<AdditionalSeatPrice> additionalSeatPrices;
			public bool                       AllowPrivateJigs;
			public bool                       AllowPasswordJigs;
		}

		[Serializable]
		public class InitialCheckoutPrice
		{
			public string interval;
			public int priceUSD;
			public string stripePriceId;
			public int quantity;

			/// <summary>
			/// Whole-dollar product of unit price and quantity; for example, 15 at quantity 3 gives
			/// 45.
			/// </summary>
			public int TotalPriceUSD => priceUSD * quantity;
		}

		[Serializable]
		public class AdditionalSeatPrice
		{
			public string interval;
			public int priceUSD;
			public string stripePriceId;
			public int quantity;
		}
	}
}
