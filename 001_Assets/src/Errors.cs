// The app's error texts shown to the user.
public static class Errors
{
    public static string GenericContactUsString()
    {
        return "If this keeps happening, please contact us.";
    }

    // The error of an import that failed, naming what was imported (a model, a texture...) when known.
    public static string GenericAssetImportErrorString(string assetType)
    {
        var asset = string.IsNullOrEmpty(assetType) ? "file" : assetType;
        return $"Something went wrong while importing your {asset}. Please check the file and try again.\n" + GenericContactUsString();
    }
}
