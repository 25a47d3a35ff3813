/*
 * Reads FlatBuffer files from disk into AppInfo_Game or Eff_EffectObject through their generated
 * serializers, and makes base64 identifiers.
 */
namespace IxreZa.Utils;

public class DataUtils
{
    public static AppInfo_Game? LoadAppEffectInfo(string? infoPath)
    {
        if (infoPath == null) return null;
        var bytes = File.ReadAllBytes(infoPath);
        if (bytes == null) return null;
        var parseApp = AppInfo_Game.Serializer.Parse(bytes);
        // Callers can then add entries without a null check.
        if (parseApp.EffObjects == null) parseApp.EffObjects = new List<AppInfo_EffectObject?>();
        return parseApp;
    }




    public static Eff_EffectObject? LoadEffectObject(string? selectedFileName)
    {
        if (selectedFileName == null) return null;

        // A missing file gives null here, while LoadAppEffectInfo lets File.ReadAllBytes throw.
        if (!File.Exists(selectedFileName)) return null;

        var byteArray = File.ReadAllBytes(selectedFileName);
        var effectObject = Eff_EffectObject.Serializer.Parse(byteArray);

        return effectObject;
    }
    public static string GenUuid()
    {
        // The 16 Guid bytes encode to 24 base64 characters, ending in "==".
        return Convert.ToBase64String(Guid.NewGuid().ToByteArray());
    }
}
