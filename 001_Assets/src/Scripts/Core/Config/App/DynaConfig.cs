/*
 * Marked Serializable with public fields, so one serialized object carries pricing, feature and
 * file format settings together.
 */
using System;
using QuanoRen.Core.Config.Feature;
using QuanoRen.Core.Config.FileFormat;
using QuanoRen.Core.Config.Pricing;

namespace QuanoRen.Core.Config
{
	// Aggregator for the per-concern config parts.
	[Serializable]
	public class DynaConfig
	{
		public PricingConfig pricing;
		public FeatureConfig feature;
		public FileFormatConfig fileformats;
	}
}
