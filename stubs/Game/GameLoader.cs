// Stand-in for the game's prototype and save loading, which cannot be had here. LoadPrototypes
// builds LDB (and the locale table) from a prototype file, LoadSave builds GameMain.data from a
// save file. Both are plain JSON whose keys are the stand-in classes' field names, filled by
// reflection:
// - a number, string, bool or enum (by name or value) goes into a field of that type; Vector2/3 and
//   VectorLF3 are [x, y(, z)], a Quaternion is [x, y, z, w] or a yaw in degrees;
// - an object fills a class or struct (a constructor parameter such as StorageComponent(size) is
//   read from the key of the same name), an array fills an array, List or HashSet;
// - a pool array ("...Pool" or "buffer") of elements with an "id" lists only the live elements:
//   each lands at its id, slot 0 stays unused and the matching "...Cursor"/"cursor" is set;
// - a Dictionary<int, T> is an object keyed by id or an array of elements with an "id";
// - in a save, a PlanetData or StarData field given as a number refers to that planet or star.
// A key that names no field is an error, so a typo in a file shows at once.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.Json;
using UnityEngine;

public static partial class GameLoader
{
    private const BindingFlags Instance = BindingFlags.Public | BindingFlags.Instance;
    private static readonly JsonDocumentOptions Options = new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
    /// <summary>The galaxy of the save being read, for planet and star references.</summary>
    private static GalaxyData _galaxy;

    /// <summary>
    /// Reads a prototype file: one array per LDB table (items, recipes, techs, models, veins,
    /// themes, signals, goals, tutorial, milestones, achievements, prompts, advisorTips,
    /// journalPatterns), "locale" (key → text) and "lcid". Translated fields left out (name,
    /// description, text, ...) are the locale's text for their key (Name, Description, Text,
    /// ...). The game root (Application.dataPath's parent) becomes the file's folder, where Wiki/
    /// and Locale/ lie.
    /// </summary>
    public static void LoadPrototypes(string path)
    {
        foreach (FieldInfo f in typeof(LDB).GetFields(BindingFlags.Public | BindingFlags.Static))
            f.SetValue(null, Activator.CreateInstance(f.FieldType));
        Localization.Table.Clear();
        using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(path), Options))
        {
            JsonElement root = doc.RootElement;
            if (root.TryGetProperty("locale", out JsonElement locale))
                foreach (JsonProperty p in locale.EnumerateObject()) Localization.Table[p.Name] = p.Value.GetString();
            if (root.TryGetProperty("lcid", out JsonElement lcid)) Localization.CurrentLanguageLCID = lcid.GetInt32();
            Localization.Loaded = true;
            foreach (JsonProperty set in root.EnumerateObject())
            {
                if (set.Name == "locale" || set.Name == "lcid") continue;
                FieldInfo table = typeof(LDB).GetField(set.Name, BindingFlags.Public | BindingFlags.Static);
                if (table == null) throw new FormatException("prototype file: no LDB table " + set.Name);
                object protoSet = table.GetValue(null);
                FieldInfo array = protoSet.GetType().GetField("dataArray");
                Array protos = (Array)Read(set.Value, array.FieldType);
                foreach (Proto p in protos) if (p != null) Translate(p);
                array.SetValue(protoSet, protos);
                protoSet.GetType().GetMethod("OnAfterDeserialize").Invoke(protoSet, null);
            }
        }
        LinkPrototypes();
        Application.dataPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)), "DSPGAME_Data");
    }

    /// <summary>Fills each empty translated field (name, description, text, ...) with the
    /// translation of its key field (Name, Description, Text, ...).</summary>
    private static void Translate(Proto proto)
    {
        foreach (FieldInfo f in proto.GetType().GetFields(Instance))
        {
            if (f.FieldType != typeof(string) || !char.IsLower(f.Name[0])) continue;
            FieldInfo key = proto.GetType().GetField(char.ToUpperInvariant(f.Name[0]) + f.Name.Substring(1), Instance);
            string keyText = key != null && key.FieldType == typeof(string) ? (string)key.GetValue(proto) : null;
            if (!string.IsNullOrEmpty(keyText) && string.IsNullOrEmpty((string)f.GetValue(proto))) f.SetValue(proto, Localization.Translate(keyText));
        }
    }

    /// <summary>What the game derives after reading its tables: item ↔ recipe links, building
    /// descriptions from the models, and the icon atlas that holds every proto's icon.</summary>
    private static void LinkPrototypes()
    {
        List<UnityEngine.UI.Youthcat.TextIconMapping.IconConfig> icons = new List<UnityEngine.UI.Youthcat.TextIconMapping.IconConfig>();
        foreach (ItemProto item in LDB.items.dataArray)
        {
            item.maincraft = LDB.recipes.Select(item.mainRecipeId);
            foreach (RecipeProto r in LDB.recipes.dataArray)
            {
                if (Array.IndexOf(r.Results, item.ID) >= 0) item.recipes.Add(r);
                if (Array.IndexOf(r.Items, item.ID) >= 0) item.makes.Add(r);
            }
            item.handcraft = item.recipes.Find(r => r.Handcraft);
            if (item.prefabDesc == null && item.ModelIndex > 0 && LDB.models.Exist(item.ModelIndex)) item.prefabDesc = LDB.models.Select(item.ModelIndex).prefabDesc;
            icons.Add(new UnityEngine.UI.Youthcat.TextIconMapping.IconConfig { tag = item.IconTag });
        }
        foreach (TechProto t in LDB.techs.dataArray) icons.Add(new UnityEngine.UI.Youthcat.TextIconMapping.IconConfig { tag = t.IconTag });
        foreach (SignalProto s in LDB.signals.dataArray) icons.Add(new UnityEngine.UI.Youthcat.TextIconMapping.IconConfig { tag = s.IconTag });
        UnityEngine.UI.Youthcat.TextIconMapping mapping = ScriptableObject.CreateInstance<UnityEngine.UI.Youthcat.TextIconMapping>();
        mapping.iconMappings = icons.ToArray();
        Configs.builtin.generalIconMapping = mapping;
    }

    /// <summary>
    /// Reads a save into GameMain.data and enters it (isRunning, mainPlayer, gameTick, a main
    /// camera above the player, the goal logic). The keys are GameData's fields: gameName, gameTick, gameDesc,
    /// galaxy (stars with their planets and veins), localPlanet (an id), mainPlayer, factories (in
    /// factory-index order, each with its planet's id), history, statistics, warningSystem,
    /// goalSystem, galacticDigital, milestoneSystem.
    /// </summary>
    public static GameData LoadSave(string path)
    {
        GameData data = new GameData();
        using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(path), Options))
        {
            JsonElement root = doc.RootElement;
            _galaxy = root.TryGetProperty("galaxy", out JsonElement galaxy) ? (GalaxyData)Read(galaxy, typeof(GalaxyData)) : new GalaxyData();
            _galaxy.starCount = _galaxy.stars.Length;
            foreach (StarData star in _galaxy.stars)
            {
                star.planetCount = star.planets.Length;
                foreach (PlanetData planet in star.planets) planet.star = star;
            }
            data.galaxy = _galaxy;
            try { Fill(data, root, new HashSet<string> { "galaxy" }); }
            finally { _galaxy = null; }
        }
        for (int i = 0; i < data.factories.Length; i++)
        {
            PlanetFactory factory = data.factories[i];
            factory.index = i;
            factory.planet.factory = factory;
            factory.planet.factoryIndex = i;
            if (factory.veinPool.Length <= 1 && factory.planet.runtimeVeinPool != null)
            {
                factory.veinPool = factory.planet.runtimeVeinPool;
                factory.veinCursor = factory.planet.runtimeVeinCursor;
            }
            if (factory.veinGroups.Length == 0) factory.veinGroups = factory.planet.veinGroups;
        }
        data.factoryCount = data.factories.Length;
        data.localStar = data.localPlanet != null ? data.localPlanet.star : null;
        if (data.gameDesc == null) data.gameDesc = new GameDesc();
        if (data.history == null) data.history = new GameHistoryData();
        if (data.statistics == null) data.statistics = new GameStatData();
        if (data.warningSystem == null) data.warningSystem = new WarningSystem();
        if (data.goalSystem == null) data.goalSystem = new GoalSystem();
        if (data.galacticDigital == null) data.galacticDigital = new DigitalSystem();
        if (data.milestoneSystem == null) data.milestoneSystem = new MilestoneSystem();
        if (data.mainPlayer == null) data.mainPlayer = new Player();
        if (data.mainPlayer.planetData == null) data.mainPlayer.planetData = data.localPlanet;
        if (data.mainPlayer.controller == null) data.mainPlayer.controller = new PlayerController { actionBuild = new PlayerAction_Build() };

        GameMain.data = data;
        GameMain.mainPlayer = data.mainPlayer;
        GameMain.gameTick = data.gameTick;
        GameMain.isPaused = false;
        GameMain.isLoading = false;
        GameMain.isRunning = true;
        GameMain.gameScenario = new GameScenarioLogic();
        GameMain.gameScenario.goalLogic.Init(data);
        DSPGame.IsMenuDemo = false;
        SetUpCamera(data.mainPlayer);
        return data;
    }

    /// <summary>The main camera 40 m above the player, looking down with north up.</summary>
    private static void SetUpCamera(Player player)
    {
        if (GameCamera.instance == null)
        {
            GameObject go = new GameObject("Main Camera", typeof(Camera), typeof(GameCamera));
            go.tag = "MainCamera";
            GameCamera.instance = go.GetComponent<GameCamera>();
        }
        GameCamera.main = GameCamera.instance.GetComponent<Camera>();
        GameCamera.sceneIndex = 1;
        Vector3 up = player.position.sqrMagnitude > 1e-6f ? player.position.normalized : Vector3.up;
        Vector3 north = Vector3.up - up * Vector3.Dot(Vector3.up, up);
        if (north.sqrMagnitude < 1e-6f) north = Vector3.forward;
        GameCamera.main.transform.position = player.position + up * 40f;
        GameCamera.main.transform.rotation = Quaternion.LookRotation(-up, north.normalized);
        GameCamera.main.fieldOfView = 60f;
    }

    // ---- reflection-driven reading ----

    private static object Read(JsonElement e, Type t)
    {
        if (e.ValueKind == JsonValueKind.Null) return t.IsValueType ? Activator.CreateInstance(t) : null;
        if (t == typeof(string)) return e.GetString();
        if (t == typeof(bool)) return e.GetBoolean();
        if (t.IsEnum) return e.ValueKind == JsonValueKind.String ? Enum.Parse(t, e.GetString()) : Enum.ToObject(t, e.GetInt64());
        if (t == typeof(float) || t == typeof(double)) return Convert.ChangeType(e.GetDouble(), t, CultureInfo.InvariantCulture);
        if (t == typeof(ulong)) return e.GetUInt64();
        if (t.IsPrimitive) return Convert.ChangeType(e.GetInt64(), t, CultureInfo.InvariantCulture);
        if (t == typeof(DateTime)) return e.GetDateTime();
        if (t == typeof(Vector2)) { double[] v = Numbers(e, 2); return new Vector2((float)v[0], (float)v[1]); }
        if (t == typeof(Vector3)) { double[] v = Numbers(e, 3); return new Vector3((float)v[0], (float)v[1], (float)v[2]); }
        if (t == typeof(VectorLF3)) { double[] v = Numbers(e, 3); return new VectorLF3(v[0], v[1], v[2]); }
        if (t == typeof(Quaternion))
        {
            if (e.ValueKind == JsonValueKind.Number) return Quaternion.Euler(0f, (float)e.GetDouble(), 0f);
            double[] q = Numbers(e, 4);
            return new Quaternion((float)q[0], (float)q[1], (float)q[2], (float)q[3]);
        }
        if (e.ValueKind == JsonValueKind.Number && t == typeof(PlanetData)) return Ref(_galaxy != null ? _galaxy.PlanetById(e.GetInt32()) : null, "planet", e);
        if (e.ValueKind == JsonValueKind.Number && t == typeof(StarData)) return Ref(_galaxy != null ? _galaxy.StarById(e.GetInt32()) : null, "star", e);
        if (t.IsArray)
        {
            Type element = t.GetElementType();
            Array array = Array.CreateInstance(element, e.GetArrayLength());
            int i = 0;
            foreach (JsonElement item in e.EnumerateArray()) array.SetValue(Read(item, element), i++);
            return array;
        }
        if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Dictionary<,>))
        {
            Type value = t.GetGenericArguments()[1];
            IDictionary map = (IDictionary)Activator.CreateInstance(t);
            if (e.ValueKind == JsonValueKind.Object)
                foreach (JsonProperty p in e.EnumerateObject()) map[int.Parse(p.Name, CultureInfo.InvariantCulture)] = Read(p.Value, value);
            else
                foreach (JsonElement item in e.EnumerateArray()) map[item.GetProperty("id").GetInt32()] = Read(item, value);
            return map;
        }
        if (t.IsGenericType && (t.GetGenericTypeDefinition() == typeof(List<>) || t.GetGenericTypeDefinition() == typeof(HashSet<>)))
        {
            Type element = t.GetGenericArguments()[0];
            object collection = Activator.CreateInstance(t);
            MethodInfo add = t.GetMethod("Add");
            foreach (JsonElement item in e.EnumerateArray()) add.Invoke(collection, new[] { Read(item, element) });
            return collection;
        }
        if (e.ValueKind != JsonValueKind.Object) throw new FormatException("expected an object for " + t.Name + ", got " + e.GetRawText());
        HashSet<string> used = new HashSet<string>(StringComparer.Ordinal);
        object target = Create(t, e, used);
        Fill(target, e, used);
        return AfterRead(target, e);
    }

    private static object Ref(object found, string kind, JsonElement e)
    {
        if (found == null) throw new FormatException("save: no " + kind + " " + e.GetRawText());
        return found;
    }

    private static double[] Numbers(JsonElement e, int count)
    {
        double[] v = new double[count];
        int i = 0;
        if (e.ValueKind == JsonValueKind.Object)
            for (; i < count; i++) v[i] = e.GetProperty("xyzw".Substring(i, 1)).GetDouble();
        else
            foreach (JsonElement n in e.EnumerateArray()) if (i < count) v[i++] = n.GetDouble();
        return v;
    }

    /// <summary>A value type or a class with a parameterless constructor is made as is; otherwise
    /// the constructor whose parameters all stand as keys is called with them.</summary>
    private static object Create(Type t, JsonElement e, HashSet<string> used)
    {
        if (t.IsValueType || t.GetConstructor(Type.EmptyTypes) != null) return Activator.CreateInstance(t);
        foreach (ConstructorInfo ctor in t.GetConstructors())
        {
            ParameterInfo[] ps = ctor.GetParameters();
            object[] args = new object[ps.Length];
            bool all = true;
            for (int i = 0; i < ps.Length && all; i++)
            {
                all = e.TryGetProperty(ps[i].Name, out JsonElement arg);
                if (all) args[i] = Read(arg, ps[i].ParameterType);
            }
            if (!all) continue;
            foreach (ParameterInfo p in ps) if (t.GetField(p.Name, Instance) == null) used.Add(p.Name);
            return ctor.Invoke(args);
        }
        throw new FormatException("cannot make a " + t.Name + " from " + e.GetRawText());
    }

    private static void Fill(object target, JsonElement e, HashSet<string> skip)
    {
        Type t = target.GetType();
        foreach (JsonProperty p in e.EnumerateObject())
        {
            if (skip.Contains(p.Name) || IsExtraKey(t, p.Name)) continue;
            FieldInfo f = t.GetField(p.Name, Instance);
            if (f == null) throw new FormatException(t.Name + " has no field " + p.Name);
            if (f.FieldType.IsArray && IsPool(f) && p.Value.ValueKind == JsonValueKind.Array) FillPool(target, f, p.Value, e);
            else f.SetValue(target, Read(p.Value, f.FieldType));
        }
    }

    private static bool IsPool(FieldInfo f)
    {
        return (f.Name.EndsWith("Pool", StringComparison.Ordinal) || f.Name == "buffer")
            && f.FieldType.GetElementType().GetField("id", Instance) != null;
    }

    /// <summary>Puts each listed element at its id and sets the cursor to the pool length.</summary>
    private static void FillPool(object target, FieldInfo f, JsonElement list, JsonElement owner)
    {
        Type element = f.FieldType.GetElementType();
        int length = 1;
        foreach (JsonElement item in list.EnumerateArray()) length = Math.Max(length, item.GetProperty("id").GetInt32() + 1);
        Array pool = Array.CreateInstance(element, length);
        foreach (JsonElement item in list.EnumerateArray())
        {
            int id = item.GetProperty("id").GetInt32();
            if (id <= 0) throw new FormatException(f.Name + ": ids start at 1");
            pool.SetValue(Read(item, element), id);
        }
        f.SetValue(target, pool);
        string cursorName = f.Name == "buffer" ? "cursor" : f.Name.Substring(0, f.Name.Length - 4) + "Cursor";
        FieldInfo cursor = target.GetType().GetField(cursorName, Instance);
        if (cursor != null && !owner.TryGetProperty(cursorName, out _)) cursor.SetValue(target, length);
    }

    /// <summary>Keys read by AfterRead rather than by a field.</summary>
    private static bool IsExtraKey(Type t, string key)
    {
        return (t == typeof(CargoPath) && key == "cargos") || (t == typeof(Cargo) && key == "index");
    }

    /// <summary>What the game sets up on load beyond the saved fields.</summary>
    private static object AfterRead(object o, JsonElement e)
    {
        switch (o)
        {
            case PlanetData planet:
                if (!e.TryGetProperty("realRadius", out _)) planet.realRadius = planet.radius;
                if (planet.data == null) planet.data = new PlanetRawData { radius = planet.realRadius };
                if (planet.aux == null) planet.aux = new PlanetAuxData();
                break;
            case PlanetFactory factory:
                if (factory.factorySystem == null) factory.factorySystem = new FactorySystem();
                if (factory.powerSystem == null) factory.powerSystem = new PowerSystem();
                if (factory.cargoTraffic == null) factory.cargoTraffic = new CargoTraffic();
                if (factory.factoryStorage == null) factory.factoryStorage = new FactoryStorage();
                if (factory.transport == null) factory.transport = new PlanetTransport();
                if (factory.defenseSystem == null) factory.defenseSystem = new DefenseSystem();
                if (factory.digitalSystem == null) factory.digitalSystem = new DigitalSystem();
                if (factory.planetATField == null) factory.planetATField = new PlanetATField();
                if (factory.entitySignPool.Length < factory.entityPool.Length) Array.Resize(ref factory.entitySignPool, factory.entityPool.Length);
                // A saved recipe rebuilds the assembler's recipe arrays; the saved buffers stay.
                AssemblerComponent[] assemblers = factory.factorySystem.assemblerPool;
                for (int i = 1; i < assemblers.Length; i++)
                {
                    if (assemblers[i].recipeId <= 0 || assemblers[i].requires != null) continue;
                    AssemblerComponent saved = assemblers[i];
                    assemblers[i].SetRecipe(saved.recipeId, factory.entitySignPool);
                    assemblers[i].served = saved.served ?? assemblers[i].served;
                    assemblers[i].incServed = saved.incServed ?? assemblers[i].incServed;
                    assemblers[i].needs = saved.needs ?? assemblers[i].needs;
                    assemblers[i].produced = saved.produced ?? assemblers[i].produced;
                    assemblers[i].time = saved.time;
                    assemblers[i].replicating = saved.replicating;
                }
                break;
            case StorageComponent storage:
                if (storage.grids.Length < storage.size) Array.Resize(ref storage.grids, storage.size);
                for (int i = 0; i < storage.grids.Length; i++)
                    if (storage.grids[i].itemId > 0 && storage.grids[i].stackSize == 0) storage.grids[i].stackSize = StorageComponent.StackSizeOf(storage.grids[i].itemId);
                break;
            case CargoPath path:
                // Each cargo is {index, item, stack, inc}, placed as the game places it.
                if (e.TryGetProperty("cargos", out JsonElement cargos))
                    foreach (JsonElement c in cargos.EnumerateArray())
                    {
                        Cargo cargo = (Cargo)Read(c, typeof(Cargo));
                        if (!path.TryInsertCargo(c.GetProperty("index").GetInt32(), cargo)) throw new FormatException("path " + path.id + ": no room for cargo " + c.GetRawText());
                    }
                break;
            case FactoryProductionStat stat:
                // productPool lists the products; slot 0 stays unused and productIndices maps item → slot.
                ProductStat[] products = stat.productPool;
                if (products.Length > 0 && products[0] != null)
                {
                    stat.productPool = new ProductStat[products.Length + 1];
                    Array.Copy(products, 0, stat.productPool, 1, products.Length);
                    stat.productCursor = stat.productPool.Length;
                    for (int i = 1; i < stat.productPool.Length; i++) stat.productIndices[stat.productPool[i].itemId] = i;
                }
                break;
        }
        return o;
    }
}
