/*
 * Sets or clears an item filter on a storage's grids and switches the storage type to match. It
 * pushes an undo that restores every grid's filter and the old type from a snapshot taken before
 * the change. An itemId of 0 clears the filter; a positive id must exist in the item table.
 */
using System.Globalization;
using DallaTor.Common.Json;

namespace DallaTor.Game.Tools
{
    internal sealed class StorageSetFilterTool : StorageWriteToolBase
    {
        public override string Name
        {
            get { return "game_storage_set_filter"; }
        }

        protected override GameToolJobResult Execute(JsonValue args)
        {
            Target target = ResolveTarget(args);
            // itemId must be given explicitly because 0 is a valid value meaning clear. The value
            // is read with a fallback of -1, which is rejected.
            if (!args.Has("itemId"))
            {
                throw Fail("需要 itemId（0 = 清除过滤器）");
            }
            int itemId = args["itemId"].AsInt(-1);
            if (itemId < 0)
            {
                throw Fail("itemId 不能为负数");
            }
            if (itemId > 0 && (LDB.items != null ? LDB.items.Select(itemId) : null) == null)
            {
                throw Fail("找不到物品 #" + itemId.ToString(CultureInfo.InvariantCulture));
            }

            StorageComponent storage = target.Storage;
            EStorageType oldType = storage.type;
            // Snapshot of all filters, taken before the type or any filter changes.
            int[] oldFilters = new int[storage.size];
            for (int i = 0; i < storage.size; i++)
            {
                oldFilters[i] = storage.grids[i].filter;
            }

            storage.type = itemId > 0 ? EStorageType.Filtered : EStorageType.Default;
            int changedGrids = 0;
            for (int i = 0; i < storage.size; i++)
            {
                // Clearing touches every grid. Setting touches only grids that are empty or
                // already hold this item, so a grid holding another item keeps its old filter.
                // changedGrids counts only grids whose filter value actually changed.
                if (itemId <= 0 || storage.grids[i].count <= 0 || storage.grids[i].itemId <= 0 || storage.grids[i].itemId == itemId)
                {
                    int oldFilter = storage.grids[i].filter;
                    storage.SetFilter(i, itemId);
                    if (storage.grids[i].filter != oldFilter)
                    {
                        changedGrids++;
                    }
                }
            }
            storage.NotifyStorageChange();

            WriteActionStack.Push("恢复存储 #" + target.Entity.id.ToString(CultureInfo.InvariantCulture) + " 的过滤器", delegate
            {
                // If the grid array has become null or changed length since the snapshot, the undo
                // does nothing and leaves the storage as it is.
                if (storage.grids == null || storage.grids.Length != oldFilters.Length)
                {
                    return;
                }
                for (int i = 0; i < storage.size; i++)
                {
                    storage.SetFilter(i, oldFilters[i]);
                }
                storage.type = oldType;
                storage.NotifyStorageChange();
            });
            JsonValue data = JsonValue.NewObject();
            data.Set("buildingId", target.Entity.id);
            data.Set("itemId", itemId);
            data.Set("itemName", itemId > 0 ? GameToolFormat.ItemName(itemId) : "清除");
            data.Set("changedGrids", changedGrids);
            data.Set("slots", storage.size);
            data.Set("undoable", true);
            return Ok(itemId > 0
                ? "已把存储 #" + target.Entity.id.ToString(CultureInfo.InvariantCulture) + " 的过滤器设为 " + GameToolFormat.ItemName(itemId) + "（" + changedGrids.ToString(CultureInfo.InvariantCulture) + " 格）"
                : "已清除存储 #" + target.Entity.id.ToString(CultureInfo.InvariantCulture) + " 的过滤器", data);
        }
    }
}
