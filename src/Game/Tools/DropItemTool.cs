/*
 * Removes a chosen quantity of one item from the player's inventory and throws it onto the ground
 * beneath them, then reports how many items actually left the inventory. Execute first checks that
 * the player is in game, on a planet, not sailing and has an inventory. It then resolves the item
 * through ResolveItem, limits the count to what is held, and takes and throws the items through
 * the player object. Because the items stay on the ground, the action is recorded as non-undoable,
 * which replaces any earlier undo entry.
 */
using System;
using System.Globalization;
using DallaTor.Common.Json;

namespace DallaTor.Game.Tools
{
    /// <summary>
    /// 从玩家背包取出物品并丢到脚下地面（原生 Player.TakeItemFromPlayer + Player.ThrowTrash）。
    /// 物品会落在地上，玩家可走回去再拾起，因此本操作不登记为可撤销的写操作。
    /// </summary>
    internal sealed class DropItemTool : WriteToolBase
    {
        public override string Name { get { return "game_drop_item"; } }

        /// <summary>单次最多丢弃数量。</summary>
        private const int MaxDrop = 500;

        protected override GameToolJobResult Execute(JsonValue args)
        {
            if (!GameRefs.IsInGame || GameMain.mainPlayer == null)
            {
                throw Fail("当前不在游戏内");
            }
            if (GameMain.localPlanet == null)
            {
                throw Fail("需要在行星表面才能丢弃物品");
            }
            var player = GameMain.mainPlayer;
            if (player.sailing)
            {
                throw Fail("飞行中不能丢弃物品，请先落地");
            }
            if (player.package == null)
            {
                throw Fail("背包尚未就绪");
            }

            ItemProto item = ResolveItem(args);
            if (item == null)
            {
                throw Fail("找不到该物品");
            }
            int itemId = item.ID;
            if (itemId == 1099)
            {
                throw Fail("土壤不能丢弃；请用沙盒/建造相关操作处理");
            }
            // A missing or non-positive count means 1. A count above MaxDrop fails instead of
            // being reduced to the cap.
            int requested = args["count"].AsInt(0);
            if (requested <= 0)
            {
                requested = 1;
            }
            if (requested > MaxDrop)
            {
                throw Fail("一次最多丢弃 " + MaxDrop.ToString(CultureInfo.InvariantCulture) + " 个");
            }
            int available = player.package.GetItemCount(itemId);
            if (available <= 0)
            {
                throw Fail("背包里没有 " + item.name);
            }
            // Asking for more than is held drops only what is held. For example, requesting 20
            // with 7 in the pack drops 7, and the result reports count 7 next to requested 20.
            int dropCount = Math.Min(requested, available);

            // 原生：从背包取出，再 ThrowTrash 丢到脚下地面（物品落在地上，可拾回）
            int tookItem = itemId;
            int tookCount = dropCount;
            int seedOrReplaceInc = 0;
            // The call updates the item, the count and the third value through ref. Those updated
            // values, not dropCount, are what gets thrown and reported.
            player.TakeItemFromPlayer(ref tookItem, ref tookCount, ref seedOrReplaceInc, true, null);
            if (tookItem <= 0 || tookCount <= 0)
            {
                throw Fail("从背包取物失败（可能物品已被其他操作移走）");
            }
            player.ThrowTrash(tookItem, tookCount, seedOrReplaceInc);

            // 丢到地面不进入撤销栈
            WriteActionStack.MarkNonUndoable("丢弃 " + item.name + " ×" + tookCount.ToString(CultureInfo.InvariantCulture) + "（落在地面，需手动拾回）");

            var data = JsonValue.NewObject();
            data.Set("itemId", tookItem);
            data.Set("itemName", item.name);
            data.Set("count", tookCount);
            data.Set("requested", requested);
            data.Set("undoable", false);
            data.Set("undoNote", "已丢到地面，需手动拾回；不进入撤销栈");
            return Ok("已丢弃 " + item.name + " ×" + tookCount.ToString(CultureInfo.InvariantCulture) + "（可在附近拾回；不进入撤销栈）", data);
        }

        /// <summary>按 itemId（数字）优先，其次 itemName（名称或数字字符串）匹配。</summary>
        private static ItemProto ResolveItem(JsonValue args)
        {
            // A positive numeric itemId is looked up directly. If there is none, or that lookup
            // finds nothing, the trimmed text is used instead: itemId's text, or itemName when
            // itemId has no text. It is compared with each item's name ignoring case and with its
            // ID as text, and the first hit in dataArray order wins.
            int id = args["itemId"].AsInt(0);
            string named = args["itemId"].AsString(null);
            if (string.IsNullOrWhiteSpace(named))
            {
                named = args["itemName"].AsString(null);
            }
            if (id > 0)
            {
                var direct = LDB.items != null ? LDB.items.Select(id) : null;
                if (direct != null)
                {
                    return direct;
                }
            }
            if (string.IsNullOrWhiteSpace(named) || LDB.items == null || LDB.items.dataArray == null)
            {
                return null;
            }
            string key = named.Trim();
            foreach (var candidate in LDB.items.dataArray)
            {
                if (candidate == null)
                {
                    continue;
                }
                if (string.Equals(candidate.name, key, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(candidate.ID.ToString(CultureInfo.InvariantCulture), key, StringComparison.Ordinal))
                {
                    return candidate;
                }
            }
            return null;
        }
    }
}
