/*
 * Moves items between the main player's backpack and a storage building resolved from the tool
 * arguments, in either direction, and pushes an undo action for each completed move. Both tools
 * check that itemId and count are positive, move only what the source gives up and the destination
 * accepts, and send any rejected part back to where it came from. Each undo closure captures the
 * resolved target, the item id and the moved count, and runs the reverse transfer with the same
 * send-back handling, throwing when it cannot finish.
 */
using System;
using System.Globalization;

namespace DallaTor.Game.Tools;

/// <summary>
/// Deposit moves items from the backpack into the resolved storage.
/// </summary>
internal sealed class StorageDepositTool : StorageWriteToolBase
{
    public override string Name => "game_storage_deposit";

    protected override GameToolJobResult Execute(Common.Json.JsonValue args)
    {
        var target = ResolveTarget(args);
        var itemId = args["itemId"].AsInt(0);
        var requested = args["count"].AsInt(0);
        if (itemId <= 0) throw Fail("itemId 必须是正整数");
        if (requested <= 0) throw Fail("count 必须是正整数");

        var item = LDB.items != null ? LDB.items.Select(itemId) : null;
        if (item == null) throw Fail("找不到物品 #" + itemId.ToString(CultureInfo.InvariantCulture));

        // FreeSpace is passed the item record as well; deposit stops here when it reports zero or
        // less, before anything leaves the backpack.
        var free = FreeSpace(target.Storage, itemId, item);
        if (free <= 0) throw Fail("存储没有空间接收该物品（检查过滤器/容量上限）");

        var player = GameMain.mainPlayer;
        var takeId = itemId;
        // Caps the take at the free space, so requesting 50 with 30 free takes at most 30 from the
        // backpack.
        var amount = (int)Math.Min(requested, free);
        var sourceInc = 0;
        // The code treats amount after this call as the count actually removed and sourceInc as
        // the inc value that goes with those items into storage.
        player.TakeItemFromPlayer(ref takeId, ref amount, ref sourceInc, true, null);
        if (amount <= 0) throw Fail("背包里没有该物品");

        var storedInc = 0;
        var stored = target.Storage.AddItem(itemId, amount, sourceInc, out storedInc, true);
        // If storage takes fewer than were removed, say 25 of 30, the other 5 go back to the
        // backpack; any part the backpack also refuses is added to storage again and the call
        // fails without pushing an undo.
        if (stored < amount)
        {
            var returned = player.TryAddItemToPackage(itemId, amount - stored, storedInc, false, target.Entity.id, false);
            if (returned < amount - stored)
            {
                target.Storage.AddItem(itemId, amount - stored - returned, storedInc, out _, true);
                throw Fail("存储已满，且剩余物品无法放回背包；请先整理背包");
            }
        }

        target.Storage.NotifyStorageChange();
        // Undo takes exactly the stored count back out of storage and returns it to the backpack.
        var moved = stored;
        WriteActionStack.Push(
            "从存储 #" + target.Entity.id.ToString(CultureInfo.InvariantCulture) + " 取回 " + moved.ToString(CultureInfo.InvariantCulture) + " 个 " + GameToolFormat.ItemName(itemId),
            () =>
            {
                var taken = target.Storage.TakeItem(itemId, moved, out var inc);
                if (taken > 0)
                {
                    var returned = player.TryAddItemToPackage(itemId, taken, inc, false, target.Entity.id, false);
                    // When the backpack cannot hold everything undo took out, the leftover goes
                    // back into storage and the undo throws.
                    if (returned < taken)
                    {
                        target.Storage.AddItem(itemId, taken - returned, inc, out _, true);
                        throw new InvalidOperationException("背包已满，撤销失败");
                    }
                }
                target.Storage.NotifyStorageChange();
            });

        var data = Common.Json.JsonValue.NewObject();
        data.Set("buildingId", target.Entity.id);
        data.Set("itemId", itemId);
        data.Set("itemName", GameToolFormat.ItemName(itemId));
        data.Set("requested", requested);
        data.Set("stored", stored);
        // remaining is the part storage refused, which by now has gone back into the backpack.
        data.Set("remaining", amount - stored);
        data.Set("undoable", true);
        return Ok("已把 " + stored.ToString(CultureInfo.InvariantCulture) + " 个 " + GameToolFormat.ItemName(itemId) + " 放入存储 #" + target.Entity.id.ToString(CultureInfo.InvariantCulture), data);
    }
}

/// <summary>
/// Withdraw mirrors deposit, with storage as the source and the backpack as the destination.
/// </summary>
internal sealed class StorageWithdrawTool : StorageWriteToolBase
{
    public override string Name => "game_storage_withdraw";

    protected override GameToolJobResult Execute(Common.Json.JsonValue args)
    {
        var target = ResolveTarget(args);
        var itemId = args["itemId"].AsInt(0);
        var requested = args["count"].AsInt(0);
        if (itemId <= 0) throw Fail("itemId 必须是正整数");
        if (requested <= 0) throw Fail("count 必须是正整数");

        // TakeItem may return fewer than requested; inc is the value passed on with the taken
        // items.
        var taken = target.Storage.TakeItem(itemId, requested, out var inc);
        if (taken <= 0) throw Fail("存储里没有该物品");

        var player = GameMain.mainPlayer;
        var added = player.TryAddItemToPackage(itemId, taken, inc, false, target.Entity.id, false);
        if (added < taken)
        {
            // Return the part the player's backpack could not absorb.
            var back = target.Storage.AddItem(itemId, taken - added, inc, out _, true);
            // If storage also refuses the surplus, the call fails before NotifyStorageChange and
            // before any undo is pushed.
            if (back < taken - added)
            {
                throw Fail("背包已满，且剩余物品无法放回存储；请先整理背包");
            }
        }

        target.Storage.NotifyStorageChange();
        // Undo returns only the count that reached the backpack, not the full taken count.
        var moved = added;
        WriteActionStack.Push(
            "把 " + moved.ToString(CultureInfo.InvariantCulture) + " 个 " + GameToolFormat.ItemName(itemId) + " 放回存储 #" + target.Entity.id.ToString(CultureInfo.InvariantCulture),
            () =>
            {
                var id = itemId;
                var c = moved;
                var takenInc = 0;
                // c becomes the count actually removed from the player; when it is zero the undo
                // only sends the change notification.
                GameMain.mainPlayer.TakeItemFromPlayer(ref id, ref c, ref takenInc, true, null);
                if (c > 0)
                {
                    var stored = target.Storage.AddItem(itemId, c, takenInc, out var storedInc, true);
                    // Items storage rejects during undo are offered back to the backpack before
                    // the undo throws.
                    if (stored < c)
                    {
                        GameMain.mainPlayer.TryAddItemToPackage(itemId, c - stored, storedInc, false, target.Entity.id, false);
                        throw new InvalidOperationException("存储空间不足，撤销失败");
                    }
                }

                target.Storage.NotifyStorageChange();
            });

        var data = Common.Json.JsonValue.NewObject();
        data.Set("buildingId", target.Entity.id);
        data.Set("itemId", itemId);
        data.Set("itemName", GameToolFormat.ItemName(itemId));
        data.Set("requested", requested);
        data.Set("taken", added);
        data.Set("remaining", taken - added);
        data.Set("undoable", true);
        return Ok("已从存储 #" + target.Entity.id.ToString(CultureInfo.InvariantCulture) + " 取出 " + added.ToString(CultureInfo.InvariantCulture) + " 个 " + GameToolFormat.ItemName(itemId), data);
    }
}
