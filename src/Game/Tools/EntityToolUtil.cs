/*
 * Helpers shared by the entity tools that turn game state into JSON-ready values. ResolveFactory
 * and HasEntity check a planet, factory and entity id before a tool reads the entity pool.
 * Category, ProtoName, RecipeName and RecipeSeconds map ids to labels and numbers, and fall back
 * to a placeholder or 0 when a lookup fails. PowerOf reads the factory's power system by the
 * component ids stored on an EntityData. Each method only reads game state.
 */
using System.Globalization;
using DallaTor.Common.Json;

namespace DallaTor.Game.Tools
{
    /// <summary>
    /// Shared helpers for the factory entity tools: planet and factory resolution,
    /// id/string lookups, entity classification and a compact power snippet for
    /// an EntityData.
    /// </summary>
    internal static class EntityToolUtil
    {
        /// <summary>
        /// Resolves the planet from the arguments and returns its factory.
        /// Returns null when no planet resolves to a loaded factory;
        /// <paramref name="planet"/> still carries the resolved planet in that case.
        /// </summary>
        public static PlanetFactory ResolveFactory(JsonValue args, out PlanetData planet)
        {
            // The planet is assigned before the null check, so a caller can tell "no such planet"
            // (planet null) from "planet exists but has no loaded factory" (planet set, result
            // null).
            planet = GameToolFormat.ResolvePlanet(args);
            if (planet == null) return null;
            return planet.factory;
        }

        public static bool HasEntity(PlanetFactory factory, int entityId)
        {
            // Id 0 is rejected, so the pool starts counting at 1. An id must be below both
            // entityCursor and the array length, so a cursor that runs past the array still cannot
            // cause an out-of-range read.
            return factory != null && factory.entityPool != null
                && entityId > 0 && entityId < factory.entityCursor
                && entityId < factory.entityPool.Length;
        }

        /// <summary>
        /// Lower-case machine category ("assembler", "miner", "inserter", ...) for an
        /// entity, judged by which machine id its EntityData points at.
        /// </summary>
        public static string Category(EntityData e)
        {
            // The checks run in a fixed order and the first match wins. An entity that has both an
            // assemblerId and a powerGenId reports "assembler". Moving a line changes the category
            // for any entity that carries more than one id.
            if (e.assemblerId > 0) return "assembler";
            if (e.minerId > 0) return "miner";
            if (e.inserterId > 0) return "inserter";
            if (e.beltId > 0) return "belt";
            if (e.stationId > 0) return "station";
            if (e.labId > 0) return "lab";
            if (e.fractionatorId > 0) return "fractionator";
            if (e.ejectorId > 0) return "ejector";
            if (e.siloId > 0) return "silo";
            if (e.spraycoaterId > 0) return "spray_coater";
            if (e.splitterId > 0) return "splitter";
            if (e.pilerId > 0) return "piler";
            if (e.monitorId > 0) return "monitor";
            if (e.storageId > 0) return "storage";
            if (e.tankId > 0) return "tank";
            // Only generator, node, accumulator and exchanger ids are checked here. An entity that
            // has nothing but a powerConId falls through to "other".
            if (e.powerGenId > 0) return "power_generator";
            if (e.powerNodeId > 0) return "power_node";
            if (e.powerAccId > 0) return "power_accumulator";
            if (e.powerExcId > 0) return "power_exchanger";
            if (e.dispenserId > 0) return "dispenser";
            if (e.beaconId > 0) return "beacon";
            if (e.speakerId > 0) return "speaker";
            if (e.warningId > 0) return "warning";
            if (e.turretId > 0) return "turret";
            if (e.fieldGenId > 0) return "field_generator";
            if (e.battleBaseId > 0) return "battle_base";
            if (e.constructionModuleId > 0) return "construction_module";
            if (e.combatModuleId > 0) return "combat_module";
            // This is reached when every listed id is 0 or negative.
            return "other";
        }

        /// <summary>Proto internal name, falling back to the formatted item name.</summary>
        public static string ProtoName(int protoId)
        {
            // Any exception from the item table is swallowed, so a missing table or bad id still
            // yields a name through the fallback below.
            try
            {
                ItemProto item = LDB.items != null ? LDB.items.Select(protoId) : null;
                if (item != null && !string.IsNullOrEmpty(item.name))
                {
                    return item.name;
                }
            }
            catch
            {
            }
            // This fallback is also used when the proto exists but its name is null or empty.
            return GameToolFormat.ItemName(protoId);
        }

        public static string RecipeName(int recipeId)
        {
            // Ids of 0 or less return an empty string without any lookup.
            if (recipeId <= 0) return string.Empty;
            try
            {
                RecipeProto recipe = LDB.recipes != null ? LDB.recipes.Select(recipeId) : null;
                if (recipe != null && !string.IsNullOrEmpty(recipe.name))
                {
                    return recipe.name;
                }
            }
            catch
            {
            }
            // The fallback puts "#" before the id, so recipe 7 gives "#7". The invariant culture
            // keeps the digits free of locale formatting.
            return "#" + recipeId.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Recipe crafting time in seconds (TimeSpend is in ticks at 60 UPS), 0 if unknown.</summary>
        public static double RecipeSeconds(int recipeId)
        {
            // Ids of 0 or less, a failed lookup and a TimeSpend of 0 or less all return 0. Callers
            // cannot tell "unknown" from "instant".
            if (recipeId <= 0) return 0;
            try
            {
                RecipeProto recipe = LDB.recipes != null ? LDB.recipes.Select(recipeId) : null;
                if (recipe != null && recipe.TimeSpend > 0)
                {
                    // Worked example: TimeSpend 90 gives 90 / 60.0 = 1.5 seconds. The 60.0 literal
                    // forces floating-point division, so 90 does not truncate to 1.
                    return recipe.TimeSpend / 60.0;
                }
            }
            catch
            {
            }
            return 0;
        }

        /// <summary>
        /// Power network membership plus the consumer's required/working power when
        /// the entity is powered. Read-only.
        /// </summary>
        public static JsonValue PowerOf(PlanetFactory factory, EntityData entity)
        {
            JsonValue p = JsonValue.NewObject();
            PowerSystem system = factory != null ? factory.powerSystem : null;
            // With no factory or power system, the result is an empty object rather than null.
            if (system == null) return p;

            // Each block runs only for a positive id inside its pool's bounds. Slot 0 is never
            // read, and an id past the array is skipped rather than thrown on.
            if (entity.powerConId > 0 && system.consumerPool != null && entity.powerConId < system.consumerPool.Length)
            {
                PowerConsumerComponent consumer = system.consumerPool[entity.powerConId];
                // Every kW figure goes through Kw and is then rounded to one decimal.
                p.Set("consumerId", entity.powerConId);
                p.Set("networkId", consumer.networkId);
                p.Set("requiredKw", GameToolFormat.Round(GameToolFormat.Kw(consumer.requiredEnergy), 1));
                p.Set("workKw", GameToolFormat.Round(GameToolFormat.Kw(consumer.workEnergyPerTick), 1));
                p.Set("idleKw", GameToolFormat.Round(GameToolFormat.Kw(consumer.idleEnergyPerTick), 1));
            }
            if (entity.powerGenId > 0 && system.genPool != null && entity.powerGenId < system.genPool.Length)
            {
                PowerGeneratorComponent gen = system.genPool[entity.powerGenId];
                // networkId is set by each block that applies, and the later block overwrites the
                // earlier one. When an entity has several power components, the node's network
                // wins, then the accumulator's, then the generator's, then the consumer's.
                p.Set("networkId", gen.networkId);
                p.Set("genKw", GameToolFormat.Round(GameToolFormat.Kw(gen.genEnergyPerTick), 1));
                p.Set("fuelKw", GameToolFormat.Round(GameToolFormat.Kw(gen.useFuelPerTick), 1));
                p.Set("photovoltaic", gen.photovoltaic);
                p.Set("wind", gen.wind);
                p.Set("geothermal", gen.geothermal);
            }
            if (entity.powerAccId > 0 && system.accPool != null && entity.powerAccId < system.accPool.Length)
            {
                PowerAccumulatorComponent acc = system.accPool[entity.powerAccId];
                p.Set("networkId", acc.networkId);
            }
            if (entity.powerNodeId > 0 && system.nodePool != null && entity.powerNodeId < system.nodePool.Length)
            {
                p.Set("networkId", system.nodePool[entity.powerNodeId].networkId);
            }
            return p;
        }

        /// <summary>A vector as a JSON value.</summary>
        public static JsonValue Vec3(UnityEngine.Vector3 value)
        {
            // This passes the vector through to the shared formatter, so entity tools need not
            // reference GameToolFormat for vectors.
            return GameToolFormat.Vec3(value);
        }
    }
}
