namespace QuanoRen.Core.Helpers
{
    public static class JigLabelUtils
    {
        // A sub-mesh's label without its model's name in front ("Chair_Leg" of model "Chair" -> "Leg"), and
        // without the underscores and surrounding spaces the exporters add.
        public static string SanitizeLabelName(string label, string modelName)
        {
            if (string.IsNullOrEmpty(label))
                return label;
            string result = label;
            if (!string.IsNullOrEmpty(modelName) && result.Length > modelName.Length && result.StartsWith(modelName))
                result = result.Substring(modelName.Length);
            result = result.Replace('_', ' ').Trim();
            return result.Length > 0 ? result : label;
        }
    }
}
