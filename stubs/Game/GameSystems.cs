// Stand-in for the game's factory systems and component structs, which cannot be had here.
// Pools are arrays indexed by component id (slot 0 unused); written members are fields.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial struct VectorLF3
{
    public double x;
    public double y;
    public double z;

    public VectorLF3(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }

    public static VectorLF3 zero { get { return new VectorLF3(0, 0, 0); } }
    public double magnitude { get { return Math.Sqrt(x * x + y * y + z * z); } }

    public static VectorLF3 operator -(VectorLF3 a, VectorLF3 b) { return new VectorLF3(a.x - b.x, a.y - b.y, a.z - b.z); }
    public static VectorLF3 operator +(VectorLF3 a, VectorLF3 b) { return new VectorLF3(a.x + b.x, a.y + b.y, a.z + b.z); }
    public static implicit operator Vector3(VectorLF3 v) { return new Vector3((float)v.x, (float)v.y, (float)v.z); }
    public static implicit operator VectorLF3(Vector3 v) { return new VectorLF3(v.x, v.y, v.z); }
}

public enum EVeinType { None, Iron, Copper, Silicium, Titanium, Stone, Coal, Oil, Fireice, Diamond, Fractal, Crysrub, Grat, Bamboo, Mag, Max }

public partial struct VeinData
{
    public int id;
    public EVeinType type;
    public short modelIndex;
    public short groupIndex;
    public int amount;
    public int productId;
    public Vector3 pos;
    public int minerCount;
}

public partial struct VeinGroup
{
    public bool isNull { get { return type == EVeinType.None && count == 0; } }
    public EVeinType type;
    public Vector3 pos;
    public int count;
    public long amount;
}

// ---- factory system ----

public partial class FactorySystem
{
    public AssemblerComponent[] assemblerPool = new AssemblerComponent[1];
    public int assemblerCursor = 1;
    public MinerComponent[] minerPool = new MinerComponent[1];
    public int minerCursor = 1;
    public InserterComponent[] inserterPool = new InserterComponent[1];
    public int inserterCursor = 1;
    public FractionatorComponent[] fractionatorPool = new FractionatorComponent[1];
    public int fractionatorCursor = 1;
    public EjectorComponent[] ejectorPool = new EjectorComponent[1];
    public int ejectorCursor = 1;
    public SiloComponent[] siloPool = new SiloComponent[1];
    public int siloCursor = 1;
    public LabComponent[] labPool = new LabComponent[1];
    public int labCursor = 1;
}

public enum ERecipeType { None, Smelt, Chemical, Refine, Assemble, Particle, Exchange, PhotonStore, Fractionate, Research = 15 }

public enum EWorkState { Idle, Running, Outputing, Lack, Full }

public partial class RecipeExecuteData
{
    public int timeSpend;
    public int[] requires;
    public int[] requireCounts;
    public int[] products;
    public int[] productCounts;
    public bool productive;
}

public partial struct AssemblerComponent
{
    public int speedOverride;
    public int cycleCount;
    public int extraCycleCount;
    public bool forceAccMode;
    public RecipeExecuteData recipeExecuteData;

    /// <summary>Sets the recipe and rebuilds the buffers from LDB (0 clears it).</summary>
    public void SetRecipe(int recipeId, SignData[] signPool)
    {
        RecipeProto r = recipeId > 0 ? LDB.recipes.Select(recipeId) : null;
        this.recipeId = r != null ? r.ID : 0;
        recipeType = r != null ? r.Type : ERecipeType.None;
        timeSpend = r != null ? r.TimeSpend * 10000 : 0;
        time = 0;
        replicating = false;
        requires = r != null ? (int[])r.Items.Clone() : null;
        requireCounts = r != null ? (int[])r.ItemCounts.Clone() : null;
        served = r != null ? new int[r.Items.Length] : null;
        incServed = r != null ? new int[r.Items.Length] : null;
        needs = r != null ? new int[6] : null;
        products = r != null ? (int[])r.Results.Clone() : null;
        productCounts = r != null ? (int[])r.ResultCounts.Clone() : null;
        produced = r != null ? new int[r.Results.Length] : null;
        recipeExecuteData = r != null ? new RecipeExecuteData { timeSpend = timeSpend, requires = requires, requireCounts = requireCounts, products = products, productCounts = productCounts, productive = r.Type == ERecipeType.Assemble } : null;
        if (signPool != null && entityId > 0 && entityId < signPool.Length) signPool[entityId].iconId0 = (uint)(r != null && r.Results.Length > 0 ? r.Results[0] : 0);
    }
    public int id;
    public int entityId;
    public int pcId;
    public ERecipeType recipeType;
    public int recipeId;
    public int timeSpend;
    public int time;
    public int speed;
    public bool replicating;
    public bool outputing;
    public int[] requires;
    public int[] requireCounts;
    public int[] served;
    public int[] incServed;
    public int[] needs;
    public int[] products;
    public int[] productCounts;
    public int[] produced;
    public int extraTime;
    public int extraSpeed;
}

public enum EMinerType { None, Water, Vein, Oil }

public partial struct MinerComponent
{
    public float speedDamper;
    public long totalVeinAmount;
    public int id;
    public int entityId;
    public int pcId;
    public EMinerType type;
    public int speed;
    public int period;
    public int time;
    public int[] veins;
    public int veinCount;
    public int currentVeinIndex;
    public int productId;
    public int productCount;
    public EWorkState workstate;
}

public enum EInserterStage { Picking, Sending, Inserting, Returning }

public partial struct InserterComponent
{
    public bool bidirectional;
    public bool canStack;
    public bool careNeeds;
    public byte grade;
    public short itemInc;
    public int stackCount;
    public byte stackInput;
    public byte stackOutput;
    public int id;
    public int entityId;
    public int pcId;
    public EInserterStage stage;
    public int speed;
    public int time;
    public int stt;
    public int delay;
    public int pickTarget;
    public int insertTarget;
    public int filter;
    public int itemId;
    public short itemCount;
    public int stackSize;
}

public partial struct FractionatorComponent
{
    public bool isWorking;
    public int id;
    public int entityId;
    public int pcId;
    public int fluidId;
    public int productId;
    public int fluidCount;
    public int productCount;
}

public partial struct EjectorComponent
{
    public int runtimeOrbitId;
    public bool boost;
    public int chargeSpend;
    public int coldSpend;
    public int direction;
    public int incLevel;
    public int id;
    public int entityId;
    public int pcId;
    public int bulletId;
    public int bulletCount;
    public int orbitId;
}

public partial struct SiloComponent
{
    public bool hasNode;
    public bool boost;
    public int chargeSpend;
    public int coldSpend;
    public int direction;
    public int incLevel;
    public int id;
    public int entityId;
    public int pcId;
    public int bulletId;
    public int bulletCount;
}

public partial struct LabComponent
{
    public bool replicating;
    public int speed;
    public int extraSpeed;
    public int id;
    public int entityId;
    public int pcId;
    public bool researchMode;
    public int recipeId;
    public int techId;
    public int[] requires;
    public int[] served;
    public int[] products;
    public int[] produced;
}

// ---- power ----

public partial class PowerSystem
{
    public PowerGeneratorComponent[] genPool = new PowerGeneratorComponent[1];
    public int genCursor = 1;
    public PowerNodeComponent[] nodePool = new PowerNodeComponent[1];
    public int nodeCursor = 1;
    public PowerConsumerComponent[] consumerPool = new PowerConsumerComponent[1];
    public int consumerCursor = 1;
    public PowerAccumulatorComponent[] accPool = new PowerAccumulatorComponent[1];
    public int accCursor = 1;
    public PowerExchangerComponent[] excPool = new PowerExchangerComponent[1];
    public int excCursor = 1;
    public PowerNetwork[] netPool = new PowerNetwork[1];
    public int netCursor = 1;
}

public partial struct PowerGeneratorComponent
{
    public int curFuelId;
    public float currentStrength;
    public int fuelMask;
    public bool geothermal;
    public long useFuelPerTick;
    public int id;
    public int entityId;
    public int networkId;
    public bool photovoltaic;
    public bool wind;
    public bool gamma;
    public long genEnergyPerTick;
    public long capacityCurrentTick;
    public int fuelId;
    public short fuelCount;
    public long fuelEnergy;
}

public partial struct PowerNodeComponent
{
    public int id;
    public int entityId;
    public int networkId;
    public float connectDistance;
    public float coverRadius;
}

public partial struct PowerConsumerComponent
{
    public int id;
    public int entityId;
    public int networkId;
    public long requiredEnergy;
    public long servedEnergy;
    public long workEnergyPerTick;
    public long idleEnergyPerTick;
}

public partial struct PowerAccumulatorComponent
{
    public int id;
    public int entityId;
    public int networkId;
    public long inputEnergyPerTick;
    public long outputEnergyPerTick;
    public long curEnergy;
    public long maxEnergy;
}

public partial struct PowerExchangerComponent
{
    public int id;
    public int entityId;
    public int networkId;
    public short emptyCount;
    public short fullCount;
    public float targetState;
    public long energyPerTick;
}

public partial class PowerNetwork
{
    public long energyStored;
    public int id;
    public long energyCapacity;
    public long energyRequired;
    public long energyServed;
    public long energyAccumulated;
    public long energyExchanged;
    public double consumerRatio;
    public double generaterRatio;
    public List<int> nodes = new List<int>();
    public List<int> consumers = new List<int>();
    public List<int> generators = new List<int>();
    public List<int> accumulators = new List<int>();
    public List<int> exchangers = new List<int>();
}

// ---- belts ----

public partial class CargoTraffic
{
    public BeltComponent[] beltPool = new BeltComponent[1];
    public int beltCursor = 1;
    public SplitterComponent[] splitterPool = new SplitterComponent[1];
    public int splitterCursor = 1;
    public MonitorComponent[] monitorPool = new MonitorComponent[1];
    public int monitorCursor = 1;
    public SpraycoaterComponent[] spraycoaterPool = new SpraycoaterComponent[1];
    public int spraycoaterCursor = 1;
    public PilerComponent[] pilerPool = new PilerComponent[1];
    public int pilerCursor = 1;
    public CargoPath[] pathPool = new CargoPath[1];
    public int pathCursor = 1;

    public CargoPath GetCargoPath(int index)
    {
        return index > 0 && index < pathPool.Length ? pathPool[index] : null;
    }
}

public partial struct BeltComponent
{
    public int id;
    public int entityId;
    public int speed;
    public int segPathId;
    public int segIndex;
    public int segPivotOffset;
    public int segLength;
    public int outputId;
    public int backInputId;
    public int leftInputId;
    public int rightInputId;
}

/// <summary>
/// A belt path as a byte buffer: each cargo is a block of 10 bytes, 246 247 248 249 250 then the
/// cargo id in four base-100 digits (each +1) and 255; empty positions are 0.
/// </summary>
public partial class CargoPath
{
    public int id;
    public byte[] buffer = new byte[0];
    public int pathLength;
    public int capacity;
    public int cargoCapacity;
    public CargoContainer cargoContainer = new CargoContainer();
    public List<int> belts = new List<int>();
    public int outputPathIdForImport;

    public CargoPath(int length)
    {
        pathLength = length;
        capacity = length;
        cargoCapacity = length / 10;
        buffer = new byte[length];
    }

    /// <summary>Places a cargo block starting at index (needs 10 free bytes).</summary>
    public bool TryInsertCargo(int index, Cargo cargo)
    {
        if (index < 0 || index + 10 > pathLength) return false;
        for (int k = 0; k < 10; k++) if (buffer[index + k] != 0) return false;
        int cargoId = cargoContainer.AddCargo(cargo.item, cargo.stack, cargo.inc);
        for (int k = 0; k < 5; k++) buffer[index + k] = (byte)(246 + k);
        buffer[index + 5] = (byte)(cargoId % 100 + 1);
        buffer[index + 6] = (byte)(cargoId / 100 % 100 + 1);
        buffer[index + 7] = (byte)(cargoId / 10000 % 100 + 1);
        buffer[index + 8] = (byte)(cargoId / 1000000 % 100 + 1);
        buffer[index + 9] = 255;
        return true;
    }

    /// <summary>Reads the cargo whose block covers index.</summary>
    public bool GetCargoAtIndex(int index, out Cargo cargo, out int stack, out int unordered)
    {
        cargo = default(Cargo);
        stack = 0;
        unordered = 0;
        if (index < 0 || index >= pathLength || buffer[index] < 246) return false;
        int start = index + (250 - buffer[index]);
        if (start + 4 >= pathLength) return false;
        int cargoId = buffer[start + 1] - 1 + (buffer[start + 2] - 1) * 100 + (buffer[start + 3] - 1) * 10000 + (buffer[start + 4] - 1) * 1000000;
        if (cargoId <= 0 || cargoId >= cargoContainer.cargoPool.Length) return false;
        cargo = cargoContainer.cargoPool[cargoId];
        stack = cargo.stack;
        return true;
    }
}

public partial struct SplitterComponent
{
    public bool inPriority;
    public bool outPriority;
    public int input0;
    public int input1;
    public int input2;
    public int input3;
    public int output0;
    public int output1;
    public int output2;
    public int output3;
    public int id;
    public int entityId;
    public int beltA;
    public int beltB;
    public int beltC;
    public int beltD;
    public int outFilter;
}

public partial struct MonitorComponent
{
    public float cargoFlow;
    public int targetCargoBytes;
    public int pcId;
    public int id;
    public int entityId;
    public int targetBeltId;
    public int cargoFilter;
}

public partial struct SpraycoaterComponent
{
    public int pcId;
    public int id;
    public int entityId;
    public int incItemId;
    public int incAbility;
    public int incCount;
}

public partial struct PilerComponent
{
    public bool isWorkForward;
    public int pcId;
    public int id;
    public int entityId;
    public int inputBeltId;
    public int outputBeltId;
}

// ---- storage ----

public enum EStorageType { Default, Fuel, Filtered, Ammo, Fighter }

public partial class FactoryStorage
{
    public StorageComponent[] storagePool = new StorageComponent[1];
    public int storageCursor = 1;
    public TankComponent[] tankPool = new TankComponent[1];
    public int tankCursor = 1;
}

public partial struct TankComponent
{
    public int id;
    public int entityId;
    public int fluidId;
    public int fluidCount;
    public int fluidCapacity;
    public bool inputSwitch;
    public bool outputSwitch;
}

// ---- transport ----

public partial class PlanetTransport
{
    public StationComponent[] stationPool = new StationComponent[1];
    public int stationCursor = 1;
    public DispenserComponent[] dispenserPool = new DispenserComponent[1];
    public int dispenserCursor = 1;
}

public enum ELogisticStorage { None, Supply, Demand }

public partial struct StationStore
{
    public int itemId;
    public int count;
    public int inc;
    public int localOrder;
    public int remoteOrder;
    public int max;
    public ELogisticStorage localLogic;
    public ELogisticStorage remoteLogic;
}

public partial class StationComponent
{
    public bool deliveryDrones = true;
    public bool deliveryShips = true;
    public long energy;
    public long energyMax;
    public long energyPerTick;
    public double warpEnableDist = 80000;
    public int warperMaxCount = 50;
    public int id;
    public int gid;
    public int entityId;
    public int planetId;
    public bool isStellar;
    public bool isCollector;
    public bool isVeinCollector;
    public string name;
    public StationStore[] storage = new StationStore[0];
    public int warperCount;
    public int idleDroneCount;
    public int workDroneCount;
    public int idleShipCount;
    public int workShipCount;
}

public partial class DispenserComponent
{
    public long energy;
    public long energyPerTick;
    public CourierData[] workCourierDatas = new CourierData[0];
    public int id;
    public int entityId;
    public int filter;
    public int storageId;
    public int idleCourierCount;
    public int workCourierCount;
}

// ---- defense ----

public partial class DefenseSystem
{
    public ObjectPool<BattleBaseComponent> battleBases = new ObjectPool<BattleBaseComponent>();
    public ObjectPool<TurretComponent> turrets = new ObjectPool<TurretComponent>();
    public ObjectPool<BeaconComponent> beacons = new ObjectPool<BeaconComponent>();
    public ObjectPool<FieldGeneratorComponent> fieldGenerators = new ObjectPool<FieldGeneratorComponent>();
}

/// <summary>A growable pool: buffer indexed by id, slot 0 unused.</summary>
public partial class ObjectPool<T>
{
    public T[] buffer = new T[1];
    public int cursor = 1;
}

public partial struct TurretComponent
{
    public int bulletCount;
    public bool isWorking;
    public int itemBulletCount;
    public int itemId;
    public int pcId;
    public int id;
    public int entityId;
    public int bulletId;
    public int itemCount;
}

public partial struct BeaconComponent
{
    public int pnId;
    public int id;
    public int entityId;
}

public partial struct FieldGeneratorComponent
{
    public float fieldHolding;
    public int pcId;
    public int id;
    public int entityId;
    public long energy;
    public long energyCapacity;
}

public partial class DigitalSystem
{
    public MarkerComponent[] markerPool = new MarkerComponent[1];
    public int markerCursor = 1;
    public SpeakerComponent[] speakerPool = new SpeakerComponent[1];
    public int speakerCursor = 1;
    public TodoModule planetTodo;
    public ObjectPool<TodoModule> todos = new ObjectPool<TodoModule>();
}

public partial struct CourierData
{
    public int itemId;
    public int itemCount;
}

public partial struct BattleBaseComponent
{
    public int id;
    public int entityId;
    public int pcId;
}

public partial struct SpeakerComponent
{
    public int id;
    public int entityId;
    public int tone;
    public int volume;
}

public partial struct Cargo
{
    public short item;
    public byte stack;
    public byte inc;

    /// <summary>Output bonus (0..) by proliferator level, in thousandths.</summary>
    public static double[] accTableMilli = { 0.0, 0.025, 0.05, 0.075, 0.1, 0.125, 0.15, 0.175, 0.2, 0.225, 0.25 };
}

public partial class CargoContainer
{
    public Cargo[] cargoPool = new Cargo[1];
    public int cursor = 1;

    public int AddCargo(short item, byte stack, byte inc)
    {
        if (cursor >= cargoPool.Length) Array.Resize(ref cargoPool, cargoPool.Length * 2);
        cargoPool[cursor] = new Cargo { item = item, stack = stack, inc = inc };
        return cursor++;
    }
}

public partial class FactorySystem
{
    /// <summary>Returns an assembler's buffered inputs (with their proliferator points) and outputs to
    /// the player's inventory; what does not fit is thrown to the ground.</summary>
    public void TakeBackItems_Assembler(Player player, int assemblerId)
    {
        if (player == null || assemblerId <= 0 || assemblerId >= assemblerPool.Length) return;
        ref AssemblerComponent a = ref assemblerPool[assemblerId];
        if (a.requires != null && a.served != null)
            for (int i = 0; i < a.requires.Length && i < a.served.Length; i++)
            {
                int inc = a.incServed != null && i < a.incServed.Length ? a.incServed[i] : 0;
                if (a.served[i] > 0) player.TryAddItemToPackage(a.requires[i], a.served[i], inc, true);
                a.served[i] = 0;
                if (a.incServed != null && i < a.incServed.Length) a.incServed[i] = 0;
            }
        if (a.products != null && a.produced != null)
            for (int i = 0; i < a.products.Length && i < a.produced.Length; i++)
            {
                if (a.produced[i] > 0) player.TryAddItemToPackage(a.products[i], a.produced[i], 0, true);
                a.produced[i] = 0;
            }
    }
}
