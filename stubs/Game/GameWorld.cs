// Stand-in for the game's world model (galaxy, planets, factories and their component pools),
// which cannot be had here. Pools are plain arrays of structs taken by ref, as the plug-in reads
// them; the loader (GameLoader.cs) fills them from a save file.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class GameData
{
    public GalaxyData galaxy;
    public PlanetData localPlanet;
    public StarData localStar;
    public Player mainPlayer;
    public GameStatData statistics;
    public WarningSystem warningSystem;
    public GoalSystem goalSystem;
    public DigitalSystem galacticDigital;
    public MilestoneSystem milestoneSystem;
    public byte[] screenShot;
    public PlanetFactory[] factories = new PlanetFactory[0];
    public int factoryCount;
    public long gameTick;
}

public partial class GalaxyData
{
    public StarData[] stars = new StarData[0];
    public int starCount;

    public StarData StarById(int starId)
    {
        foreach (StarData s in stars) if (s != null && s.id == starId) return s;
        return null;
    }

    public PlanetData PlanetById(int planetId)
    {
        foreach (StarData s in stars)
        {
            if (s == null || s.planets == null) continue;
            foreach (PlanetData p in s.planets) if (p != null && p.id == planetId) return p;
        }
        return null;
    }
}

public enum EStarType { MainSeqStar, GiantStar, WhiteDwarf, NeutronStar, BlackHole }

public partial class StarData
{
    public int id;
    public int index;
    public string name;
    public EStarType type;
    public PlanetData[] planets = new PlanetData[0];
    public int planetCount;
    public VectorLF3 uPosition;

    public string displayName { get { return name; } }
}

public enum EPlanetType { None, Vocano, Ocean, Desert, Ice, Gas }

public partial class PlanetData
{
    public int id;
    public int index;
    public string name;
    public StarData star;
    public EPlanetType type;
    public int theme;
    public int style;
    public float radius = 200f;
    public float realRadius = 200f;
    public float orbitRadius;
    public int orbitIndex;
    public double orbitalPeriod;
    public double rotationPeriod;
    public bool scanned = true;
    public PlanetFactory factory;
    public int factoryIndex = -1;
    public VectorLF3 uPosition;
    public string typeString;
    public PlanetRawData data;
    public PlanetAuxData aux;
    public VeinData[] runtimeVeinPool;
    public int runtimeVeinCursor;

    public VeinGroup[] veinGroups = new VeinGroup[0];

    public int astroId { get { return id; } }
    public string displayName { get { return name; } }
    public bool factoryLoaded { get { return factory != null; } }
}

public partial class PlanetRawData
{
    /// <summary>Terrain height above the centre at a surface direction (flat: the planet radius).</summary>
    public float radius = 200f;

    /// <summary>
    /// The pos argument is ignored here, so every surface direction returns the same height. The
    /// game's own method instead looks up the terrain height at pos.
    /// </summary>
    public float QueryModifiedHeight(Vector3 pos) { return radius; }
}

public partial class PlanetAuxData
{
}

public partial struct EntityData
{
    public int id;
    public short protoId;
    public short modelIndex;
    public Vector3 pos;
    public Quaternion rot;
    public int beltId;
    public int splitterId;
    public int storageId;
    public int tankId;
    public int minerId;
    public int inserterId;
    public int assemblerId;
    public int fractionatorId;
    public int ejectorId;
    public int siloId;
    public int labId;
    public int stationId;
    public int dispenserId;
    public int powerNodeId;
    public int powerGenId;
    public int powerConId;
    public int powerAccId;
    public int powerExcId;
    public int monitorId;
    public int speakerId;
    public int spraycoaterId;
    public int pilerId;
    public int turretId;
    public int beaconId;
    public int fieldGenId;
    public int battleBaseId;
    public int constructionModuleId;
    public int combatModuleId;
    public int markerId;
    public int warningId;
}

public partial class PlanetFactory
{
    public int index;
    public PlanetData planet;
    public EntityData[] entityPool = new EntityData[1];
    public int entityCursor = 1;
    public SignData[] entitySignPool = new SignData[1];
    public VeinData[] veinPool = new VeinData[1];
    public int veinCursor = 1;
    public VeinGroup[] veinGroups = new VeinGroup[0];
    public FactorySystem factorySystem;
    public PowerSystem powerSystem;
    public CargoTraffic cargoTraffic;
    public FactoryStorage factoryStorage;
    public PlanetTransport transport;
    public DefenseSystem defenseSystem;
    public DigitalSystem digitalSystem;
    public PlanetATField planetATField;
}

public partial struct SignData
{
    public uint signType;
    public uint iconType;
    public uint iconId0;
    public float count0;
}

public partial class PlanetATField
{
    public float globeFillRatio;
}

public partial class GameDesc
{
    public int galaxySeed;
    public int starCount;
    public bool isSandboxMode;
    public bool isPeaceMode = true;
    public bool isCombatMode { get { return !isPeaceMode; } }
    public EGoalLevel goalLevel = EGoalLevel.Full;
    public ulong seedKey;
}
