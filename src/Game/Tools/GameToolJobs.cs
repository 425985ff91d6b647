/*
 * Two write tools move items between the player's inventory and an assembler-backed building on
 * the planet chosen by the arguments. Both run the same checks in order before touching anything:
 * in game, factory loaded, building id valid and live, entity has an assembler, assembler pool
 * ready, building within the mecha's build area, recipe set. Taking output drains produced[] into
 * the inventory and records a non-undoable action. Feeding input moves inventory items into
 * served/incServed and pushes an undo delegate that takes them back. Failures are raised with
 * throw Fail(...) and successes are returned through Ok(...).
 */
using System;
using System.Diagnostics;
using System.Globalization;
using DallaTor.Common.Json;
using UnityEngine;
using MarkerData = global::MarkerComponent;
using Object = UnityEngine.Object;
using Vector3 = UnityEngine.Vector3;
using Stopwatch = System.Diagnostics.Stopwatch;
using System.Collections.Concurrent;

#nullable disable

namespace DallaTor.Game.Tools
{
    // 取出产物 ＋ 输入（原料）上料

    /// <summary>game_take_output：把建筑已生产且缓存在 produced[] 的产物放进背包。</summary>
    internal sealed class TakeOutputTool : WriteToolBase
    {
        public override string Name { get { return "game_take_output"; } }

        /// <summary>
        /// Every failed check throws before any produced count changes; once the loop runs,
        /// transfers that fit are kept even when other slots do not fit.
        /// </summary>
        protected override GameToolJobResult Execute(JsonValue args)
        {
            if (!GameRefs.IsInGame || GameMain.mainPlayer == null)
                throw Fail("当前不在游戏内");

            var planet = GameToolFormat.ResolvePlanetStrict(args);
            if (planet == null || planet.factory == null) throw Fail("目标行星的工厂尚未加载");
            var factory = planet.factory;
            var player = GameMain.mainPlayer;
            int buildingId = args["buildingId"].AsInt(0);
            if (buildingId <= 0) throw Fail("buildingId 必须是正整数");
            if (!EntityToolUtil.HasEntity(factory, buildingId))
                throw Fail("找不到建筑 #" + buildingId.ToString(CultureInfo.InvariantCulture));
            EntityData entity = factory.entityPool[buildingId];
            // A slot whose stored id differs from its index, or an entity without an assembler, is
            // reported as not a production building.
            if (entity.id != buildingId || entity.assemblerId <= 0)
                throw Fail("建筑 #" + buildingId.ToString(CultureInfo.InvariantCulture) + " 不是生产建筑");

            FactorySystem fs = factory.factorySystem;
            if (fs == null || fs.assemblerPool == null || entity.assemblerId >= fs.assemblerPool.Length)
                throw Fail("装配系统尚未就绪");
            Vector3 d = entity.pos - player.position;
            // Squared lengths are compared, which avoids a square root; with buildArea 80, an
            // sqrMagnitude up to 6400 passes.
            if (d.sqrMagnitude > player.mecha.buildArea * player.mecha.buildArea)
                throw Fail("建筑 #" + buildingId.ToString(CultureInfo.InvariantCulture) + " 超出机甲建造范围");

            ref AssemblerComponent asm = ref fs.assemblerPool[entity.assemblerId];
            // An assembler whose id doesn't match its pool index, or that has no recipe or no
            // recipe data, counts as having no recipe.
            if (asm.id != entity.assemblerId || asm.recipeId <= 0 || asm.recipeExecuteData == null)
                throw Fail("建筑 #" + buildingId.ToString(CultureInfo.InvariantCulture) + " 当前没有配方");

            // products[]：本次配方的产物集合；produced[i]：该槽位尚未取出的累计数量。
            int[] products = asm.recipeExecuteData.products;
            if (products == null || products.Length == 0)
                throw Fail("该配方没有产物");

            JsonValue taken = JsonValue.NewArray();
            int totalTaken = 0;
            int totalLeft = 0;
            // Bounded by both arrays, so a produced array shorter than products is never read past
            // its end.
            for (int i = 0; i < products.Length && i < asm.produced.Length; i++)
            {
                int amount = asm.produced[i];
                if (amount <= 0) continue;
                int itemId = products[i];
                // TryAddItemToPackage：返回实际放入背包的数量，放不下的留在建筑里。
                int put = player.TryAddItemToPackage(itemId, amount, 0, false, entity.id, false);
                // Only the amount that fit leaves the building: produced 30 with put 12 leaves 18,
                // reported as taken 12 and remaining 18. put is clamped at zero for the totals.
                if (put > 0) asm.produced[i] = amount - put;
                totalTaken += Math.Max(0, put);
                totalLeft += Math.Max(0, amount - Math.Max(0, put));
                JsonValue row = JsonValue.NewObject();
                row.Set("itemId", itemId);
                row.Set("name", GameToolFormat.ItemName(itemId));
                row.Set("taken", Math.Max(0, put));
                row.Set("remaining", Math.Max(0, amount - Math.Max(0, put)));
                taken.Add(row);
            }
            // Nothing has changed at this point, because produced is only written when put is
            // positive.
            if (totalTaken <= 0)
                throw Fail("背包无法再放入该建筑的成品（可能已满）");

            // 取出的成品不会放回建筑：标记为不可撤销。
            WriteActionStack.MarkNonUndoable("取出建筑 #" + entity.id.ToString(CultureInfo.InvariantCulture) + " 的成品 ×" + totalTaken.ToString(CultureInfo.InvariantCulture));

            JsonValue data = JsonValue.NewObject();
            data.Set("buildingId", entity.id);
            data.Set("taken", totalTaken);
            data.Set("remaining", totalLeft);
            data.Set("items", taken);
            data.Set("undoable", false);
            // The inventory-full note is added only when some output stayed behind.
            string note = totalLeft > 0 ? "，背包满，剩余 " + totalLeft.ToString(CultureInfo.InvariantCulture) : "";
            return Ok("已取出建筑 #" + entity.id.ToString(CultureInfo.InvariantCulture) + " 的成品 " + totalTaken.ToString(CultureInfo.InvariantCulture) + " 个" + note, data);
        }
    }

    /// <summary>game_feed_input：把背包里的物品填进生产建筑的输入缓冲（served/incServed）。
    /// 这是手动调度：只补充、绝不改配方、绝不动 produced，也不额外生产。</summary>
    internal sealed class FeedInputTool : WriteToolBase
    {
        /// <summary>
        /// Upper limit on count per call; a request of 0 or above 500 fails before any building
        /// lookup.
        /// </summary>
        private const int MaxFeed = 500;

        public override string Name { get { return "game_feed_input"; } }

        /// <summary>
        /// Runs the same building and range checks as game_take_output. It then finds the recipe
        /// input slot for itemId, moves up to count items out of the inventory into that slot, and
        /// registers an undo.
        /// </summary>
        protected override GameToolJobResult Execute(JsonValue args)
        {
            if (!GameRefs.IsInGame || GameMain.mainPlayer == null)
                throw Fail("当前不在游戏内");

            var planet = GameToolFormat.ResolvePlanetStrict(args);
            if (planet == null || planet.factory == null) throw Fail("目标行星的工厂尚未加载");
            var factory = planet.factory;
            var player = GameMain.mainPlayer;
            int buildingId = args["buildingId"].AsInt(0);
            int itemId = args["itemId"].AsInt(0);
            int count = args["count"].AsInt(0);
            if (buildingId <= 0) throw Fail("buildingId 必须是正整数");
            if (itemId <= 0) throw Fail("itemId 必须是正整数");
            if (count <= 0 || count > MaxFeed) throw Fail("count 必须在 1.." + MaxFeed.ToString(CultureInfo.InvariantCulture));

            if (!EntityToolUtil.HasEntity(factory, buildingId))
                throw Fail("找不到建筑 #" + buildingId.ToString(CultureInfo.InvariantCulture));
            EntityData entity = factory.entityPool[buildingId];
            if (entity.id != buildingId || entity.assemblerId <= 0)
                throw Fail("建筑 #" + buildingId.ToString(CultureInfo.InvariantCulture) + " 不是生产建筑");

            FactorySystem fs = factory.factorySystem;
            if (fs == null || fs.assemblerPool == null || entity.assemblerId >= fs.assemblerPool.Length)
                throw Fail("装配系统尚未就绪");
            Vector3 d = entity.pos - player.position;
            if (d.sqrMagnitude > player.mecha.buildArea * player.mecha.buildArea)
                throw Fail("建筑 #" + buildingId.ToString(CultureInfo.InvariantCulture) + " 超出机甲建造范围");

            ref AssemblerComponent asm = ref fs.assemblerPool[entity.assemblerId];
            if (asm.id != entity.assemblerId || asm.recipeId <= 0 || asm.recipeExecuteData == null)
                throw Fail("建筑 #" + buildingId.ToString(CultureInfo.InvariantCulture) + " 当前没有配方");

            // RecipeProto.Items 是本次配方的输入物品 ID 数组，对应 served/incServed 的槽位下标。
            RecipeProto recipe = LDB.recipes != null ? LDB.recipes.Select(asm.recipeId) : null;
            if (recipe == null || recipe.Items == null) throw Fail("当前配方没有输入");
            // When the item appears more than once in the recipe, only the first matching slot is
            // fed.
            int inputIndex = -1;
            for (int i = 0; i < recipe.Items.Length; i++)
            {
                if (recipe.Items[i] != itemId) continue;
                inputIndex = i;
                break;
            }
            if (inputIndex < 0)
                throw Fail("该配方不需要 " + GameToolFormat.ItemName(itemId) + "；需要的输入见 recipe.Items");
            if (asm.served == null || asm.incServed == null || inputIndex >= asm.served.Length)
                throw Fail("装配组件输入缓冲尚未就绪");

            // TakeItemFromPlayer 会按实际转出数量扣背包。
            int inc = 0;
            // Copies are passed by ref so the call can rewrite them; afterwards count2 holds how
            // many items were actually taken and inc holds the inc amount that came with them.
            int itemId2 = itemId;
            int count2 = count;
            player.TakeItemFromPlayer(ref itemId2, ref count2, ref inc, true, null);
            // An empty inventory fails here, before the building's buffers are touched.
            if (count2 <= 0) throw Fail("背包里没有该物品");

            // Added on top of what is already buffered, not replacing it.
            asm.served[inputIndex] += count2;
            asm.incServed[inputIndex] += inc;
            int added = count2;
            // The undo delegate captures fs, entity, inputIndex, added, inc and player. It
            // re-reads the assembler when it runs, because the building may have used part of the
            // feed in the meantime.
            WriteActionStack.Push("从生产建筑 #" + entity.id.ToString(CultureInfo.InvariantCulture)
                + " 取回 " + added.ToString(CultureInfo.InvariantCulture) + " 个 " + GameToolFormat.ItemName(itemId),
                delegate
                {
                    ref AssemblerComponent a = ref fs.assemblerPool[entity.assemblerId];
                    // If the slot now holds a different assembler or the buffer is gone, undo
                    // returns without changes.
                    if (a.id != entity.assemblerId || a.served == null || inputIndex >= a.served.Length) return;
                    // Only what is still buffered can come back: fed 50 with 30 already consumed
                    // returns 20.
                    int take = Math.Min(added, a.served[inputIndex]);
                    // The returned inc follows the same share as the returned items.
                    int incTake = added > 0 ? (int)((long)inc * take / added) : 0;
                    a.served[inputIndex] -= take;
                    if (a.incServed != null && inputIndex < a.incServed.Length)
                    {
                        // Capped at the buffer's current inc, so the buffer never goes below zero.
                        incTake = Math.Min(incTake, Math.Max(0, a.incServed[inputIndex]));
                        a.incServed[inputIndex] = Math.Max(0, a.incServed[inputIndex] - incTake);
                    }
                    // Returned items carry their share of inc back to the inventory.
                    if (take > 0) player.TryAddItemToPackage(itemId, take, incTake, false, entity.id, false);
                });

            JsonValue data = JsonValue.NewObject();
            data.Set("buildingId", entity.id);
            data.Set("itemId", itemId);
            data.Set("itemName", GameToolFormat.ItemName(itemId));
            data.Set("fed", added);
            // Reports the slot's whole buffer after feeding, including anything that was there
            // before.
            data.Set("served", asm.served[inputIndex]);
            data.Set("undoable", true);
            return Ok("已把 " + added.ToString(CultureInfo.InvariantCulture) + " 个 " + GameToolFormat.ItemName(itemId) + " 放进生产建筑 #" + entity.id.ToString(CultureInfo.InvariantCulture) + " 的输入缓冲", data);
        }
    }
}
