/*
 * Reads a batch of building/recipe pairs from the selections array and hands them to the recipe
 * base class, which does all the id, range and recipe checks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using DallaTor.Common.Json;

namespace DallaTor.Game.Tools
{
    internal sealed class SetAssemblerBatchTool : RecipeToolBase
    {
        public override string Name
        {
            get { return "game_set_assembler_batch"; }
        }

        protected override List<Selection> ReadSelections(JsonValue args)
        {
            JsonValue selections = args["selections"];
            // The array must hold 1 to MaxBatch entries; for example, 21 entries fail before any
            // item is read.
            if (selections == null || !selections.IsArray || selections.Count == 0)
            {
                throw Fail("selections 必须是非空数组");
            }
            if (selections.Count > MaxBatch)
            {
                throw Fail("selections 一次最多 " + MaxBatch.ToString(CultureInfo.InvariantCulture) + " 项");
            }

            List<Selection> result = new List<Selection>(selections.Count);
            for (int i = 0; i < selections.Count; i++)
            {
                JsonValue item = selections[i];
                if (item == null || !item.IsObject)
                {
                    throw Fail("selections[" + i.ToString(CultureInfo.InvariantCulture) + "] 必须是对象");
                }
                // Both keys must be present. Their values are read with fallbacks 0 and -1, which
                // Execute rejects as invalid, while an explicit recipeId of 0 passes and clears
                // the recipe.
                if (!item.Has("buildingId") || !item.Has("recipeId"))
                {
                    throw Fail("selections[" + i.ToString(CultureInfo.InvariantCulture) + "] 需要 buildingId 和 recipeId");
                }
                result.Add(new Selection { BuildingId = item["buildingId"].AsInt(0), RecipeId = item["recipeId"].AsInt(-1) });
            }
            return result;
        }
    }
}
