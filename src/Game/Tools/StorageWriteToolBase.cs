/*
 * Shared lookup for the storage tools. ResolveTarget checks the game state and the planet, then
 * passes the request's buildingId to ResolveStorage. ResolveStorage walks from the entity to its
 * storage component and throws on the first failed check, ending with the build-range and
 * storage-type checks. FreeSpace computes how many units of one item a storage could still accept,
 * and the move tool uses it for its capacity check.
 */
using System;
using System.Globalization;
using DallaTor.Common.Json;
using UnityEngine;

namespace DallaTor.Game.Tools
{
    /// <summary>
    /// Shared resolution for storage tools: maps (planet, building id) to a checked
    /// <see cref="EntityData"/> + <see cref="StorageComponent"/> pair. Only default and
    /// filtered storages are accepted; other storage types are rejected up front.
    /// </summary>
    internal abstract class StorageWriteToolBase : WriteToolBase
    {
        /// <summary>
        /// Result of ResolveStorage; Storage is the entry taken from the factory's storage pool.
        /// </summary>
        protected sealed class Target
        {
            public PlanetFactory Factory;
            public EntityData Entity;
            public StorageComponent Storage;
        }

        protected Target ResolveTarget(JsonValue args)
        {
            if (!GameRefs.IsInGame || GameMain.mainPlayer == null)
            {
                throw Fail("当前不在游戏内");
            }
            PlanetData planet = GameToolFormat.ResolvePlanetStrict(args);
            if (planet == null || planet.factory == null)
            {
                throw Fail("目标行星的工厂尚未加载");
            }
            return ResolveStorage(planet.factory, args["buildingId"].AsInt(0));
        }

        /// <summary>
        /// Also called directly by the move tool for both of its ids, so every storage tool gets
        /// the same chain of checks.
        /// </summary>
        protected Target ResolveStorage(PlanetFactory factory, int buildingId)
        {
            if (buildingId <= 0)
            {
                throw Fail("buildingId 必须是正整数");
            }
            if (!EntityToolUtil.HasEntity(factory, buildingId))
            {
                throw Fail("找不到建筑 #" + buildingId.ToString(CultureInfo.InvariantCulture));
            }
            EntityData entity = factory.entityPool[buildingId];
            if (entity.id != buildingId || entity.storageId <= 0)
            {
                throw Fail("建筑 #" + buildingId.ToString(CultureInfo.InvariantCulture) + " 不是存储建筑");
            }
            // storageId must index inside storagePool; a shorter or missing pool fails here before
            // the slot is read.
            if (factory.factoryStorage == null || factory.factoryStorage.storagePool == null || entity.storageId >= factory.factoryStorage.storagePool.Length)
            {
                throw Fail("存储组件尚未就绪");
            }
            StorageComponent storage = factory.factoryStorage.storagePool[entity.storageId];
            if (storage == null || storage.id != entity.storageId)
            {
                throw Fail("存储组件已失效");
            }
            // Range is measured from the main player's position in squared form; buildArea 60
            // allows a squared distance of up to 3600.
            Vector3 delta = entity.pos - GameMain.mainPlayer.position;
            if (delta.sqrMagnitude > GameMain.mainPlayer.mecha.buildArea * GameMain.mainPlayer.mecha.buildArea)
            {
                throw Fail("建筑 #" + buildingId.ToString(CultureInfo.InvariantCulture) + " 超出机甲建造范围");
            }
            if (storage.type != EStorageType.Default && storage.type != EStorageType.Filtered)
            {
                throw Fail("该存储类型不支持此操作（仅普通箱子/储液罐/物流站仓储）");
            }
            return new Target { Factory = factory, Entity = entity, Storage = storage };
        }

        protected static long FreeSpace(StorageComponent storage, int itemId, ItemProto item)
        {
            // Any missing input gives 0, which the caller treats as no room.
            if (storage == null || storage.grids == null || item == null)
            {
                return 0L;
            }
            // Only slots below size minus bans count; for example, size 30 with bans 10 checks
            // grids 0 to 19.
            int usable = Math.Max(0, storage.size - storage.bans);
            long free = 0L;
            for (int i = 0; i < usable; i++)
            {
                StorageComponent.GRID grid = storage.grids[i];
                if (grid.itemId == itemId)
                {
                    // A grid that already holds the item adds its unused stack room; stackSize 100
                    // with count 60 adds 40.
                    free += Math.Max(0, grid.stackSize - grid.count);
                }
                else if (grid.itemId == 0)
                {
                    // An empty grid counts unless the storage is Filtered and the grid's filter is
                    // a different item. Its room is the grid's stackSize, or the item's StackSize
                    // when the grid reports 0. Grids holding another item add nothing.
                    if (storage.type != EStorageType.Filtered || grid.filter <= 0 || grid.filter == itemId)
                    {
                        free += Math.Max(0, grid.stackSize > 0 ? grid.stackSize : item.StackSize);
                    }
                }
            }
            return free;
        }
    }
}
