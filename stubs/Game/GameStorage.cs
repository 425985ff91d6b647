// Stand-in for the game's storage box and the player's inventory (StorageComponent), and the
// player and mecha, which cannot be had here. Items really move between grids.
using System;
using UnityEngine;

public partial class StorageComponent
{
    public struct GRID
    {
        public int itemId;
        public int filter;
        public int count;
        public int inc;
        public int stackSize;
    }

    public int id;
    public int entityId;
    public EStorageType type;
    public int size;
    /// <summary>Number of grids at the end that are locked (a box's capacity limit).</summary>
    public int bans;
    public GRID[] grids;
    public StorageComponent previous;
    public StorageComponent next;
    /// <summary>Counts calls, so a test can see the change was announced.</summary>
    public int changeCount;

    public StorageComponent(int size)
    {
        this.size = size;
        grids = new GRID[size];
    }

    /// <summary>Stack size of an item (from LDB; 100 when unknown).</summary>
    public static int StackSizeOf(int itemId)
    {
        ItemProto proto = LDB.items != null ? LDB.items.Select(itemId) : null;
        return proto != null && proto.StackSize > 0 ? proto.StackSize : 100;
    }

    public int GetItemCount(int itemId)
    {
        int total = 0;
        for (int i = 0; i < size; i++) if (grids[i].itemId == itemId) total += grids[i].count;
        return total;
    }

    private bool Usable(int i) { return i < size - bans; }

    /// <summary>Adds up to count items; returns how many were stored. Proliferator points follow.</summary>
    public int AddItem(int itemId, int count, int inc, out int remainInc, bool useBan = true)
    {
        remainInc = inc;
        if (itemId <= 0 || count <= 0) return 0;
        int stack = StackSizeOf(itemId);
        int left = count;
        for (int pass = 0; pass < 2 && left > 0; pass++)
        {
            for (int i = 0; i < size && left > 0; i++)
            {
                if (useBan && !Usable(i)) continue;
                if (grids[i].filter > 0 && grids[i].filter != itemId) continue;
                if (type == EStorageType.Filtered && grids[i].filter != itemId && grids[i].filter != 0) continue;
                bool match = pass == 0 ? grids[i].itemId == itemId : grids[i].itemId == 0 || grids[i].count == 0;
                if (!match) continue;
                int room = stack - grids[i].count;
                if (room <= 0) continue;
                int put = Math.Min(room, left);
                int putInc = left > 0 ? (int)((long)remainInc * put / left) : 0;
                grids[i].itemId = itemId;
                grids[i].stackSize = stack;
                grids[i].count += put;
                grids[i].inc += putInc;
                remainInc -= putInc;
                left -= put;
            }
        }
        return count - left;
    }

    /// <summary>Takes up to count items; returns how many were taken.</summary>
    public int TakeItem(int itemId, int count, out int inc)
    {
        inc = 0;
        int left = count;
        for (int i = size - 1; i >= 0 && left > 0; i--)
        {
            if (grids[i].itemId != itemId || grids[i].count <= 0) continue;
            int take = Math.Min(left, grids[i].count);
            int takeInc = (int)((long)grids[i].inc * take / grids[i].count);
            grids[i].count -= take;
            grids[i].inc -= takeInc;
            inc += takeInc;
            left -= take;
            if (grids[i].count == 0)
            {
                grids[i].itemId = grids[i].filter;
                grids[i].stackSize = grids[i].filter > 0 ? StackSizeOf(grids[i].filter) : 0;
                grids[i].inc = 0;
            }
        }
        return count - left;
    }

    public void SetFilter(int gridIndex, int filterId)
    {
        if (gridIndex < 0 || gridIndex >= size) return;
        grids[gridIndex].filter = filterId;
        if (grids[gridIndex].count > 0) return;
        // An empty grid shows the filtered item, with that item's stack size.
        grids[gridIndex].itemId = filterId;
        grids[gridIndex].stackSize = filterId > 0 ? StackSizeOf(filterId) : 0;
    }

    public void SetBans(int newBans)
    {
        bans = Math.Max(0, Math.Min(size, newBans));
    }

    public void NotifyStorageChange() { changeCount++; }
}

public partial class Mecha
{
    public double coreEnergy;
    public double coreEnergyCap;
    public double reactorEnergy;
    public double energyShieldEnergy;
    public double energyShieldCapacity;
    /// <summary>Build reach (metres) of the mecha's construction drones.</summary>
    public float buildArea = 80f;
}

public enum EMovementState { Walk, Drift, Fly, Sail }

public partial class Player
{
    public int id = 1;
    public Vector3 position;
    public VectorLF3 uPosition;
    public Quaternion rotation = Quaternion.identity;
    public Mecha mecha = new Mecha();
    public StorageComponent package = new StorageComponent(40);
    public PlanetData planetData;
    public EMovementState movementState;
    public bool sailing;
    public float speed;
    public PlayerNavigation navigation = new PlayerNavigation();

    /// <summary>Items thrown to the ground: (item, count) newest last.</summary>
    public readonly System.Collections.Generic.List<int[]> trash = new System.Collections.Generic.List<int[]>();

    /// <summary>Puts items into the inventory; returns how many fitted.</summary>
    public int TryAddItemToPackage(int itemId, int count, int inc, bool throwTrash, int objId = 0, bool showTip = false)
    {
        int stored = package.AddItem(itemId, count, inc, out int remainInc, false);
        if (throwTrash && stored < count) ThrowTrash(itemId, count - stored, remainInc);
        return stored;
    }

    /// <summary>Takes items from the inventory; itemId and count are set to what was taken.</summary>
    public void TakeItemFromPlayer(ref int itemId, ref int count, ref int inc, bool includeHand, ItemBundle bundle)
    {
        int taken = package.TakeItem(itemId, count, out int takenInc);
        count = taken;
        inc = takenInc;
        if (taken == 0) itemId = 0;
    }

    public void ThrowTrash(int itemId, int count, int inc)
    {
        if (itemId > 0 && count > 0) trash.Add(new[] { itemId, count });
    }
}

public partial class ItemBundle
{
}

public partial class PlayerNavigation
{
    /// <summary>Astro the navigation arrow points at (0 = none).</summary>
    public int indicatorAstroId;
}
