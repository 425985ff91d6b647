/*
 * Sets how many slots of a storage stay usable by banning the rest, and pushes an undo that
 * restores the previous ban count.
 */
using System.Globalization;
using DallaTor.Common.Json;

namespace DallaTor.Game.Tools
{
    /// <summary>
    /// Caps how many slots the box may use by blocking the slots above the limit;
    /// expanding re-opens blocked slots.
    /// </summary>
    internal sealed class StorageSetLimitTool : StorageWriteToolBase
    {
        public override string Name
        {
            get { return "game_storage_set_limit"; }
        }

        protected override GameToolJobResult Execute(JsonValue args)
        {
            Target target = ResolveTarget(args);
            StorageComponent storage = target.Storage;
            int limit = args["limit"].AsInt(-1);
            // limit may range from 0 to size. For example, size 30 with limit 20 sets bans to 10,
            // and limit 30 sets bans to 0.
            if (limit < 0 || limit > storage.size)
            {
                throw Fail("limit 必须在 0.." + storage.size.ToString(CultureInfo.InvariantCulture) + " 之间");
            }
            // Only the previous ban count is saved; the undo passes it back to SetBans.
            int oldBans = storage.bans;
            storage.SetBans(storage.size - limit);
            storage.NotifyStorageChange();

            WriteActionStack.Push("恢复存储 #" + target.Entity.id.ToString(CultureInfo.InvariantCulture) + " 的容量上限", delegate
            {
                storage.SetBans(oldBans);
                storage.NotifyStorageChange();
            });
            JsonValue data = JsonValue.NewObject();
            data.Set("buildingId", target.Entity.id);
            data.Set("limit", limit);
            data.Set("slots", storage.size);
            // Read back after SetBans, so the result reports the value the storage now holds.
            data.Set("bans", storage.bans);
            data.Set("undoable", true);
            return Ok("已把存储 #" + target.Entity.id.ToString(CultureInfo.InvariantCulture) + " 的容量上限设为 " + limit.ToString(CultureInfo.InvariantCulture) + "/" + storage.size.ToString(CultureInfo.InvariantCulture) + " 格", data);
        }
    }
}
