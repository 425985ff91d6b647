// Stand-in for the game's blueprint data and files, which cannot be had here. A blueprint is
// written as plain JSON text (the game's own encoding is not reproduced) and read back from it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using UnityEngine;

public partial class BlueprintBuilding
{
    public int index;
    public int itemId;
    public int modelIndex;
    public float localOffset_x;
    public float localOffset_y;
    public float localOffset_z;
    public float yaw;
    public int recipeId;
}

public partial class BlueprintArea
{
    public int index;
    public int width;
    public int height;
}

public partial class BlueprintData
{
    public string shortDesc = string.Empty;
    public string desc = string.Empty;
    public string author = string.Empty;
    public string customVersion = string.Empty;
    public string externalFields = string.Empty;
    public int icon0;
    public int dragBoxSize_x;
    public int dragBoxSize_y;
    public BlueprintArea[] areas = new BlueprintArea[0];
    public BlueprintBuilding[] buildings = new BlueprintBuilding[0];

    public static BlueprintData CreateNew() { return new BlueprintData(); }

    public static bool IsNullOrEmpty(BlueprintData data) { return data == null || data.buildings == null || data.buildings.Length == 0; }

    public static BlueprintData CreateFromFile(string path)
    {
        if (!File.Exists(path)) return null;
        try
        {
            using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(path)))
            {
                JsonElement r = doc.RootElement;
                BlueprintData data = new BlueprintData
                {
                    shortDesc = Str(r, "shortDesc"), desc = Str(r, "desc"), author = Str(r, "author"),
                    customVersion = Str(r, "customVersion"), externalFields = Str(r, "externalFields"),
                    icon0 = Int(r, "icon0"), dragBoxSize_x = Int(r, "width"), dragBoxSize_y = Int(r, "height"),
                    areas = new[] { new BlueprintArea { width = Int(r, "width"), height = Int(r, "height") } }
                };
                List<BlueprintBuilding> list = new List<BlueprintBuilding>();
                if (r.TryGetProperty("buildings", out JsonElement arr))
                    foreach (JsonElement b in arr.EnumerateArray())
                        list.Add(new BlueprintBuilding
                        {
                            index = list.Count, itemId = Int(b, "itemId"), modelIndex = Int(b, "modelIndex"), recipeId = Int(b, "recipeId"),
                            localOffset_x = (float)b.GetProperty("x").GetDouble(), localOffset_z = (float)b.GetProperty("z").GetDouble(), yaw = (float)b.GetProperty("yaw").GetDouble()
                        });
                data.buildings = list.ToArray();
                return data;
            }
        }
        catch (Exception) { return null; }
    }

    private static string Str(JsonElement e, string k) { return e.TryGetProperty(k, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : string.Empty; }
    private static int Int(JsonElement e, string k) { return e.TryGetProperty(k, out JsonElement v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0; }

    public bool SaveBlueprintData(string path, ref Exception error)
    {
        try
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (Utf8JsonWriter w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = true }))
                {
                    w.WriteStartObject();
                    w.WriteString("shortDesc", shortDesc); w.WriteString("desc", desc); w.WriteString("author", author);
                    w.WriteString("customVersion", customVersion); w.WriteString("externalFields", externalFields);
                    w.WriteNumber("icon0", icon0); w.WriteNumber("width", dragBoxSize_x); w.WriteNumber("height", dragBoxSize_y);
                    w.WriteStartArray("buildings");
                    foreach (BlueprintBuilding b in buildings)
                    {
                        w.WriteStartObject();
                        w.WriteNumber("itemId", b.itemId); w.WriteNumber("modelIndex", b.modelIndex); w.WriteNumber("recipeId", b.recipeId);
                        // Only x, z and yaw of each building are written, so localOffset_y reads
                        // back as 0, and index and the single area are rebuilt on read. The game's
                        // own blueprint format keeps these values.
                        w.WriteNumber("x", b.localOffset_x); w.WriteNumber("z", b.localOffset_z); w.WriteNumber("yaw", b.yaw);
                        w.WriteEndObject();
                    }
                    w.WriteEndArray();
                    w.WriteEndObject();
                }
                File.WriteAllBytes(path, ms.ToArray());
            }
            return true;
        }
        catch (Exception ex)
        {
            error = ex;
            return false;
        }
    }
}

public static partial class BlueprintUtils
{
    /// <summary>Copies the given entities of a planet into the blueprint (offsets from their centre).</summary>
    public static void GenerateBlueprintData(BlueprintData data, PlanetData planet, PlanetAuxData aux, int[] objIds, int objCount, float divideLongitude, List<int> buildPreviews, bool includeVeins)
    {
        PlanetFactory factory = planet != null ? planet.factory : null;
        if (data == null || factory == null || objIds == null) return;
        List<BlueprintBuilding> list = new List<BlueprintBuilding>();
        float minX = float.MaxValue, minZ = float.MaxValue, maxX = float.MinValue, maxZ = float.MinValue;
        for (int i = 0; i < objCount && i < objIds.Length; i++)
        {
            int id = objIds[i];
            if (id <= 0 || id >= factory.entityPool.Length || factory.entityPool[id].id != id) continue;
            EntityData e = factory.entityPool[id];
            minX = Math.Min(minX, e.pos.x); maxX = Math.Max(maxX, e.pos.x);
            minZ = Math.Min(minZ, e.pos.z); maxZ = Math.Max(maxZ, e.pos.z);
            int recipe = e.assemblerId > 0 ? factory.factorySystem.assemblerPool[e.assemblerId].recipeId : 0;
            list.Add(new BlueprintBuilding { index = list.Count, itemId = e.protoId, modelIndex = e.modelIndex, localOffset_x = e.pos.x, localOffset_z = e.pos.z, yaw = e.rot.eulerAngles.y, recipeId = recipe });
        }
        if (list.Count == 0) return;
        foreach (BlueprintBuilding b in list) { b.localOffset_x -= minX; b.localOffset_z -= minZ; }
        data.buildings = list.ToArray();
        data.dragBoxSize_x = (int)Math.Ceiling(maxX - minX) + 1;
        data.dragBoxSize_y = (int)Math.Ceiling(maxZ - minZ) + 1;
        data.areas = new[] { new BlueprintArea { width = data.dragBoxSize_x, height = data.dragBoxSize_y } };
        data.icon0 = list[0].itemId;
    }
}

public enum EBlueprintMode { None, Copy, Paste }

public partial class PlayerAction_Build
{
    public EBlueprintMode blueprintMode;
    public BlueprintData pastingBlueprint;
    public string pastingPath;
}

public partial class PlayerController
{
    public void OpenBlueprintPasteMode(BlueprintData data, string path, bool planetMode)
    {
        if (actionBuild == null) actionBuild = new PlayerAction_Build();
        actionBuild.blueprintMode = EBlueprintMode.Paste;
        actionBuild.pastingBlueprint = data;
        actionBuild.pastingPath = path;
        actionBuild.active = true;
    }
}

public static partial class GameConfig
{
    /// <summary>
    /// In this stub this points under the system temp folder; the game's own value is a folder in
    /// the user's documents, so blueprints saved here do not land where the game looks.
    /// </summary>
    public static string gameDocumentFolder = Path.Combine(Path.GetTempPath(), "dsp-documents");
    public static string blueprintFolder { get { return Path.Combine(gameDocumentFolder, "Blueprint"); } }
}

public static partial class VFInput
{
    public static bool readyToEnterBlueprintMode = true;
}

public partial class MarkerComponent
{
    public int id;
    public int entityId;
    public string word;
    public string name;
    public Vector3 pos;
    public int icon;
}

public partial class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public static Camera main;
    /// <summary>1 = the planet scene (where the camera may be moved).</summary>
    public static int sceneIndex = 1;

    public void SyncBlueprintModeByPlanetMode() { }

    /// <summary>Renders the main camera into GameMain.data.screenShot as PNG (a blank image here).</summary>
    public static void CaptureScreenshot(int width, int height)
    {
        Texture2D tex = new Texture2D(width, height, TextureFormat.RGBA32, false);
        if (GameMain.data != null) GameMain.data.screenShot = tex.EncodeToPNG();
    }
}
