/*
 * Moves a count of one item from a source storage to a target storage on the same planet, and
 * pushes an undo that moves it back. Both ids are resolved through ResolveStorage, which also
 * applies the range and type checks. Before anything moves, the code checks that the item exists,
 * that the source holds some of it, and that the target has room for the whole request. The
 * transfer takes from the source, adds to the target, and returns to the source any part the
 * target did not accept.
 */
using System;
using System.Globalization;
using DallaTor.Common.Json;
using UnityEngine;

namespace DallaTor.Game.Tools
{
    /// <summary>
    /// Moves items between two storages of the same planet factory using the base
    /// game's own AddItem/TakeItem. Source and target must both be in mecha build
    /// range to keep the guardrail consistent.
    /// </summary>
    internal sealed class StorageMoveTool : StorageWriteToolBase
    {
        public override string Name
        {
            get { return "game_storage_move"; }
        }

        protected override GameToolJobResult Execute(JsonValue args)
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
            int sourceId = args["sourceId"].AsInt(0);
            int targetId = args["targetId"].AsInt(0);
            // Equal ids are refused before resolving, so one storage is never both source and
            // target.
            if (sourceId == targetId)
            {
                throw Fail("sourceId 和 targetId 不能相同");
            }
            Target source = ResolveStorage(planet.factory, sourceId);
            Target target = ResolveStorage(planet.factory, targetId);

            int itemId = args["itemId"].AsInt(0);
            int requested = args["count"].AsInt(0);
            if (itemId <= 0)
            {
                throw Fail("itemId 必须是正整数");
            }
            if (requested <= 0)
            {
                throw Fail("count 必须是正整数");
            }
            ItemProto item = LDB.items != null ? LDB.items.Select(itemId) : null;
            if (item == null)
            {
                throw Fail("找不到物品 #" + itemId.ToString(CultureInfo.InvariantCulture));
            }

            // Sums every source grid that holds the item, banned slots included. This only guards
            // against an empty source; TakeItem decides the amount actually taken.
            long available = 0L;
            for (int i = 0; i < source.Storage.size; i++)
            {
                if (source.Storage.grids[i].itemId == itemId)
                {
                    available += source.Storage.grids[i].count;
                }
            }
            if (available <= 0)
            {
                throw Fail("源存储里没有物品 " + GameToolFormat.ItemName(itemId));
            }
            long freeSpace = FreeSpace(target.Storage, itemId, item);
            if (freeSpace <= 0)
            {
                throw Fail("目标存储没有空间接收该物品（检查过滤器/容量上限）");
            }
            // The whole request must fit: with 40 free and 50 requested the call fails, even if
            // the source holds only 30.
            if (freeSpace < requested)
            {
                throw Fail("目标存储空间不足：可接收 " + freeSpace.ToString(CultureInfo.InvariantCulture) + "，请求 " + requested.ToString(CultureInfo.InvariantCulture));
            }

            // TakeItem may return fewer than requested when the source holds less. For example, 50
            // requested from 30 available moves 30 and reports remaining 20.
            int taken = source.Storage.TakeItem(itemId, requested, out int inc);
            if (taken <= 0)
            {
                throw Fail("源存储没有可移动的该物品");
            }
            // The inc value from TakeItem travels with the items. remainInc goes with the part the
            // target did not accept when that part is put back into the source.
            int added = target.Storage.AddItem(itemId, taken, inc, out int remainInc, true);
            if (added < taken)
            {
                // If the source cannot take the leftover back, the call fails here and no undo
                // entry is pushed.
                if (source.Storage.AddItem(itemId, taken - added, remainInc, out _, true) < taken - added)
                {
                    throw Fail("目标存储只接收了部分物品，且剩余无法放回源存储；请检查存储状态");
                }
            }
            source.Storage.NotifyStorageChange();
            target.Storage.NotifyStorageChange();

            // Undo takes up to added back from the target and adds it to the source. Whatever the
            // source refuses is added back to the target before the undo throws.
            WriteActionStack.Push("把 " + added.ToString(CultureInfo.InvariantCulture) + " 个 " + GameToolFormat.ItemName(itemId) + " 移回存储 #" + sourceId.ToString(CultureInfo.InvariantCulture), delegate
            {
                int back = target.Storage.TakeItem(itemId, added, out int incc);
                if (back > 0)
                {
                    int returned = source.Storage.AddItem(itemId, back, incc, out int leftIncc, true);
                    if (returned < back)
                    {
                        target.Storage.AddItem(itemId, back - returned, leftIncc, out _, true);
                        throw new InvalidOperationException("源存储空间不足，撤销失败");
                    }
                }
                source.Storage.NotifyStorageChange();
                target.Storage.NotifyStorageChange();
            });
            JsonValue data = JsonValue.NewObject();
            data.Set("sourceId", sourceId);
            data.Set("targetId", targetId);
            data.Set("itemId", itemId);
            data.Set("itemName", GameToolFormat.ItemName(itemId));
            data.Set("requested", requested);
            data.Set("moved", added);
            // The part of the request that was not moved, never below 0.
            data.Set("remaining", Math.Max(0, requested - added));
            data.Set("undoable", true);
            return Ok(
                "已从存储 #" + sourceId.ToString(CultureInfo.InvariantCulture) +
                " 移动 " + added.ToString(CultureInfo.InvariantCulture) + " 个 " + GameToolFormat.ItemName(itemId) +
                " 到 #" + targetId.ToString(CultureInfo.InvariantCulture), data);
        }
    }
}
