/*
 * Single-building form of the recipe change. It turns the top-level buildingId and recipeId into
 * one selection, with fallbacks 0 and -1 that the base class rejects.
 */
using System.Collections.Generic;
using DallaTor.Common.Json;

namespace DallaTor.Game.Tools
{
    internal sealed class SetRecipeTool : RecipeToolBase
    {
        public override string Name
        {
            get { return "game_set_recipe"; }
        }

        protected override List<Selection> ReadSelections(JsonValue args)
        {
            if (!args.Has("buildingId") || !args.Has("recipeId"))
            {
                throw Fail("需要 buildingId 和 recipeId");
            }
            return new List<Selection>
            {
                new Selection { BuildingId = args["buildingId"].AsInt(0), RecipeId = args["recipeId"].AsInt(-1) }
            };
        }
    }
}
