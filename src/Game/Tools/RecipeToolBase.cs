/*
 * Base for the recipe-changing tools: a subclass only turns the call arguments into
 * building/recipe selections, and Execute checks every selection against the target planet's
 * factory, applies the changes, and records one undo entry. All checks run before any assembler is
 * touched, so one bad selection rejects the whole call and leaves everything as it was. Each
 * change goes through ApplyRecipe, which takes the machine's items back to the player and then
 * sets the recipe. If an apply throws, the changes already made are reverted in reverse order. The
 * undo entry and the JSON result are built from the same list of changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using DallaTor.Common.Json;
using UnityEngine;

namespace DallaTor.Game.Tools
{
    /// <summary>
    /// Changes assembler recipes. Follows the base game's own recipe-change flow:
    /// pull the machine's inputs/products back into the inventory, then install the
    /// new recipe. The undo restores only the recipe (items pulled back are physical
    /// game items and can no longer be split off).
    /// </summary>
    internal abstract class RecipeToolBase : WriteToolBase
    {
        /// <summary>
        /// Upper bound on selections per call. It is enforced by the batch reader, not by Execute.
        /// </summary>
        protected const int MaxBatch = 20;

        /// <summary>
        /// One requested change produced by a subclass; a RecipeId of 0 means clear the recipe.
        /// </summary>
        protected sealed class Selection
        {
            public int BuildingId;
            public int RecipeId;
        }

        /// <summary>
        /// Must return at least one selection, because null or empty makes Execute fail. Execute
        /// range-checks the ids, so a reader may pass fallback values straight through.
        /// </summary>
        protected abstract List<Selection> ReadSelections(JsonValue args);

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
            Player player = GameMain.mainPlayer;
            if (player.mecha == null)
            {
                throw Fail("机甲尚未就绪");
            }
            PlanetFactory factory = planet.factory;
            FactorySystem factorySystem = factory.factorySystem;
            if (factorySystem == null || factorySystem.assemblerPool == null)
            {
                throw Fail("工厂装配系统尚未就绪");
            }

            List<Selection> selections = ReadSelections(args);
            if (selections == null || selections.Count == 0)
            {
                throw Fail("没有要修改的建筑");
            }

            List<Change> changes = new List<Change>();
            HashSet<int> seen = new HashSet<int>();
            foreach (Selection selection in selections)
            {
                if (selection.BuildingId <= 0)
                {
                    throw Fail("buildingId 必须是正整数");
                }
                if (selection.RecipeId < 0)
                {
                    throw Fail("recipeId 不能为负数（0 表示清空配方）");
                }
                // Each building may appear only once per call; a duplicate fails the whole call
                // before anything is applied.
                if (!seen.Add(selection.BuildingId))
                {
                    throw Fail("buildingId 重复：" + selection.BuildingId.ToString(CultureInfo.InvariantCulture));
                }
                if (!EntityToolUtil.HasEntity(factory, selection.BuildingId))
                {
                    throw Fail("找不到建筑 #" + selection.BuildingId.ToString(CultureInfo.InvariantCulture));
                }
                EntityData entity = factory.entityPool[selection.BuildingId];
                // The slot's own id and protoId are checked so that a pool slot which no longer
                // holds this building is rejected.
                if (entity.id != selection.BuildingId || entity.protoId <= 0)
                {
                    throw Fail("建筑 #" + selection.BuildingId.ToString(CultureInfo.InvariantCulture) + " 已失效");
                }
                // assemblerId must index inside assemblerPool; a non-positive id is rejected as
                // having no assembler.
                if (entity.assemblerId <= 0 || entity.assemblerId >= factorySystem.assemblerPool.Length)
                {
                    throw Fail("建筑 #" + selection.BuildingId.ToString(CultureInfo.InvariantCulture) + " 不是可改配方的生产建筑");
                }
                if (factorySystem.assemblerPool[entity.assemblerId].id != entity.assemblerId)
                {
                    throw Fail("建筑 #" + selection.BuildingId.ToString(CultureInfo.InvariantCulture) + " 的装配组件已失效");
                }
                // Compares squared lengths to avoid a square root. With buildArea 80, a building
                // 90 away gives 8100, which is more than 6400, so it is rejected.
                Vector3 delta = entity.pos - player.position;
                if (delta.sqrMagnitude > player.mecha.buildArea * player.mecha.buildArea)
                {
                    throw Fail("建筑 #" + selection.BuildingId.ToString(CultureInfo.InvariantCulture) + " 超出机甲建造范围");
                }

                AssemblerComponent assembler = factorySystem.assemblerPool[entity.assemblerId];
                // Recipe 0 skips ValidateRecipe. Any other recipe is validated even when it equals
                // the current one, so an unchanged selection can still fail the call.
                if (selection.RecipeId > 0)
                {
                    ValidateRecipe(factory, entity, selection.RecipeId);
                }
                // Already on the requested recipe: it is left out of the apply loop and the undo,
                // and counted as skipped in the result.
                if (assembler.recipeId == selection.RecipeId)
                {
                    continue;
                }
                changes.Add(new Change
                {
                    BuildingId = selection.BuildingId,
                    OldRecipeId = assembler.recipeId,
                    NewRecipeId = selection.RecipeId,
                    BuildingName = EntityToolUtil.ProtoName(entity.protoId)
                });
            }

            // Nothing to change: return without touching any machine and without pushing an undo
            // entry.
            if (changes.Count == 0)
            {
                return Ok("", null);
            }

            List<Change> applied = new List<Change>();
            try
            {
                foreach (Change change in changes)
                {
                    ApplyRecipe(factory, player, change.BuildingId, change.NewRecipeId);
                    // Added only after ApplyRecipe returns, so the rollback below reverts just the
                    // buildings that were actually changed.
                    applied.Add(change);
                }
            }
            catch
            {
                // Rollback walks applied backwards and sets each old recipe again. Errors there
                // are swallowed so that the original exception is the one that propagates.
                for (int i = applied.Count - 1; i >= 0; i--)
                {
                    try
                    {
                        ApplyRecipe(factory, player, applied[i].BuildingId, applied[i].OldRecipeId);
                    }
                    catch
                    {
                    }
                }
                // A bare throw keeps the first exception's stack trace.
                throw;
            }

            // The undo delegate captures factory, player and the change list. It applies each
            // OldRecipeId again, and each call first takes the machine's items back.
            WriteActionStack.Push("恢复 " + changes.Count.ToString(CultureInfo.InvariantCulture) + " 台建筑的配方", delegate
            {
                foreach (Change change in changes)
                {
                    ApplyRecipe(factory, player, change.BuildingId, change.OldRecipeId);
                }
            });

            JsonValue items = JsonValue.NewArray();
            foreach (Change change in changes)
            {
                JsonValue item = JsonValue.NewObject();
                item.Set("buildingId", change.BuildingId);
                item.Set("buildingName", change.BuildingName);
                item.Set("fromRecipeId", change.OldRecipeId);
                item.Set("fromRecipeName", EntityToolUtil.RecipeName(change.OldRecipeId));
                item.Set("toRecipeId", change.NewRecipeId);
                item.Set("toRecipeName", EntityToolUtil.RecipeName(change.NewRecipeId));
                items.Add(item);
            }
            JsonValue data = JsonValue.NewObject();
            data.Set("planetId", planet.id);
            data.Set("changed", changes.Count);
            // Skipped counts selections that already had their recipe; for example, 5 selections
            // with 2 already set gives changed 3 and skipped 2.
            data.Set("skipped", selections.Count - changes.Count);
            data.Set("items", items);
            data.Set("undoable", true);
            data.Set("itemNote", "改配方前已把机器内原料/产物退回背包；撤销只恢复配方");
            return Ok("已更换 " + changes.Count.ToString(CultureInfo.InvariantCulture) + " 台建筑的配方（原料/产物已退回背包）", data);
        }

        /// <summary>
        /// Throws unless the recipe exists, the building's prefab accepts a recipe type, that type
        /// equals the recipe's Type, and the recipe is unlocked in the current history. A missing
        /// LDB table counts as not found, and a missing history counts as not unlocked.
        /// </summary>
        private static void ValidateRecipe(PlanetFactory factory, EntityData entity, int recipeId)
        {
            RecipeProto recipe = LDB.recipes != null ? LDB.recipes.Select(recipeId) : null;
            if (recipe == null)
            {
                throw Fail("找不到配方 #" + recipeId.ToString(CultureInfo.InvariantCulture));
            }
            ItemProto protoItem = LDB.items != null ? LDB.items.Select(entity.protoId) : null;
            PrefabDesc desc = protoItem != null ? protoItem.prefabDesc : null;
            ERecipeType assemblerType = desc != null ? desc.assemblerRecipeType : ERecipeType.None;
            if (assemblerType == ERecipeType.None)
            {
                throw Fail("建筑 #" + entity.id.ToString(CultureInfo.InvariantCulture) + " 不接受配方");
            }
            if (recipe.Type != assemblerType)
            {
                throw Fail("配方 " + recipe.name + " 的类型与建筑不匹配（需要 " + assemblerType + "，实际 " + recipe.Type + "）");
            }
            GameHistoryData history = GameMain.history;
            if (history == null || !history.RecipeUnlocked(recipeId))
            {
                throw Fail("配方 " + recipe.name + " 尚未解锁");
            }
        }

        /// <summary>
        /// Reads the entity and assembler by id again because this also runs later from rollback
        /// and undo, when the building may be gone. SetRecipe is called through a ref to the pool
        /// element, so it acts on the element stored in the pool.
        /// </summary>
        private static void ApplyRecipe(PlanetFactory factory, Player player, int buildingId, int recipeId)
        {
            EntityData entity = factory.entityPool[buildingId];
            if (entity.id != buildingId || entity.assemblerId <= 0)
            {
                throw Fail("建筑 #" + buildingId.ToString(CultureInfo.InvariantCulture) + " 已失效");
            }
            FactorySystem factorySystem = factory.factorySystem;
            ref AssemblerComponent assembler = ref factorySystem.assemblerPool[entity.assemblerId];
            if (assembler.id != entity.assemblerId)
            {
                throw Fail("建筑 #" + buildingId.ToString(CultureInfo.InvariantCulture) + " 的装配组件已失效");
            }
            // Called before SetRecipe, so the machine's current contents go back to the player
            // before its recipe changes.
            factorySystem.TakeBackItems_Assembler(player, entity.assemblerId);
            assembler.SetRecipe(recipeId, factory.entitySignPool);
        }

        /// <summary>
        /// Record of one change, used by the rollback, the undo delegate and the result JSON.
        /// BuildingName is captured during validation.
        /// </summary>
        private sealed class Change
        {
            public int BuildingId;
            public int OldRecipeId;
            public int NewRecipeId;
            public string BuildingName;
        }
    }
}
