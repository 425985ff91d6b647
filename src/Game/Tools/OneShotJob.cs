/*
 * Tool handlers that each answer with a single JSON payload. OneShotJob wraps a builder delegate;
 * OverviewTool and PlayerTool supply builders that read GameMain state. Step only marks a job
 * complete, and the builder actually runs in Finish, which returns null if no Step has happened
 * yet. OverviewTool reports save, time, local planet and star, player location and game mode.
 * PlayerTool reports mecha energy, location and a paged list of occupied inventory slots.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace DallaTor.Game.Tools
{
    /// <summary>
    /// 一次性游戏工具：主线程上同步构建一个 JSON 回执即可完成（overview/player）。
    /// </summary>
    internal sealed class OneShotJob : IGameToolJob
    {
        private readonly Func<GameToolJobResult> _build;
        private bool _done;

        public OneShotJob(Func<GameToolJobResult> build)
        {
            _build = build;
        }

        public bool Step(int budgetMs)
        {
            // No work happens here: the first call marks the job finished and reports completion
            // regardless of the time budget.
            _done = true;
            return true;
        }

        public GameToolJobResult Finish()
        {
            // The builder runs here, not in Step. Each Finish call after Step runs it again and
            // returns a fresh result.
            if (!_done)
            {
                return null;
            }
            return _build();
        }
    }

    internal sealed class OverviewTool : IGameToolHandler
    {
        public string Name { get { return "game_get_overview"; } }
        public int TimeoutMs { get { return 5000; } }

        public IGameToolJob Start(Common.Json.JsonValue args)
        {
            // Args are ignored, and the static builder is passed as a method group.
            return new OneShotJob(Build);
        }

        private static GameToolJobResult Build()
        {
            Common.Json.JsonValue payload = Common.Json.JsonValue.NewObject();

            // Missing game data yields empty strings, and the planet, star, player and mode
            // objects are still added, only empty.
            GameData data = GameMain.data;
            payload.Set("saveName", data != null ? (data.gameName ?? string.Empty) : string.Empty);
            payload.Set("saveKey", GameRefs.CurrentSaveKey() ?? string.Empty);
            payload.Set("gameVersion", GameRefs.GameVersion);
            payload.Set("gameTick", GameMain.gameTick);
            double gameTimeSec = GameMain.gameTime;
            payload.Set("gameTimeSec", GameToolFormat.Round(gameTimeSec, 1));
            payload.Set("gameTimeDisplay", GameToolFormat.TimeDisplay(gameTimeSec));
            payload.Set("paused", GameMain.isPaused);

            PlanetData planet = data != null ? data.localPlanet : null;
            Common.Json.JsonValue planetNode = Common.Json.JsonValue.NewObject();
            if (planet != null)
            {
                planetNode.Set("id", planet.id);
                planetNode.Set("name", planet.displayName ?? planet.name ?? string.Empty);
                planetNode.Set("type", planet.type.ToString());
                // True only when the factory object exists and the planet also flags it as loaded.
                planetNode.Set("factoryLoaded", planet.factory != null && planet.factoryLoaded);
            }
            payload.Set("planet", planetNode);

            StarData star = data != null ? data.localStar : null;
            Common.Json.JsonValue starNode = Common.Json.JsonValue.NewObject();
            if (star != null)
            {
                starNode.Set("id", star.id);
                starNode.Set("name", star.name ?? string.Empty);
                starNode.Set("type", star.type.ToString());
            }
            payload.Set("star", starNode);

            Player player = data != null ? data.mainPlayer : null;
            Common.Json.JsonValue playerNode = Common.Json.JsonValue.NewObject();
            if (player != null)
            {
                // Location is computed against the local planet, which can be null; Location then
                // emits only zeroed angles.
                GameToolFormat.SetLocation(playerNode, data.localPlanet, player.position, "location");
            }
            payload.Set("player", playerNode);

            Common.Json.JsonValue modeNode = Common.Json.JsonValue.NewObject();
            GameDesc desc = data != null ? data.gameDesc : null;
            if (desc != null)
            {
                modeNode.Set("peace", desc.isPeaceMode);
                modeNode.Set("sandbox", desc.isSandboxMode);
                modeNode.Set("combat", desc.isCombatMode);
                modeNode.Set("goalLevel", desc.goalLevel.ToString());
            }
            payload.Set("mode", modeNode);

            // The label falls back to a generic current-planet text when the planet has no name,
            // and to a not-in-a-save text when no planet is loaded.
            string planetLabel = planet != null ? (planet.displayName ?? planet.name ?? "当前行星") : "未进入存档";
            payload.Set("display", planetLabel + " · " + GameToolFormat.TimeDisplay(gameTimeSec));
            return new GameToolJobResult { Data = payload };
        }
    }

    internal sealed class PlayerTool : IGameToolHandler
    {
        public string Name { get { return "game_get_player"; } }
        public int TimeoutMs { get { return 6000; } }

        public IGameToolJob Start(Common.Json.JsonValue args)
        {
            return new OneShotJob(delegate { return Build(args); });
        }

        private static GameToolJobResult Build(Common.Json.JsonValue args)
        {
            Common.Json.JsonValue payload = Common.Json.JsonValue.NewObject();
            Player player = GameMain.data != null ? GameMain.data.mainPlayer : null;
            // Without a player, only a display message is returned, with no mecha, location or
            // inventory keys.
            if (player == null)
            {
                payload.Set("display", "玩家对象尚未就绪");
                return new GameToolJobResult { Data = payload };
            }

            Mecha mecha = player.mecha;
            Common.Json.JsonValue mechaNode = Common.Json.JsonValue.NewObject();
            if (mecha != null)
            {
                double coreCap = mecha.coreEnergyCap;
                double core = mecha.coreEnergy;
                mechaNode.Set("coreEnergy", GameToolFormat.Round(core, 0));
                mechaNode.Set("coreEnergyCap", GameToolFormat.Round(coreCap, 0));
                // A zero capacity yields 0 percent instead of a division. Shield energy and
                // capacity are passed through unrounded.
                mechaNode.Set("coreEnergyPct", coreCap > 0 ? GameToolFormat.Round(core * 100.0 / coreCap, 1) : 0);
                mechaNode.Set("reactorEnergy", GameToolFormat.Round(mecha.reactorEnergy, 0));
                mechaNode.Set("shieldEnergy", mecha.energyShieldEnergy);
                mechaNode.Set("shieldCapacity", mecha.energyShieldCapacity);
                mechaNode.Set("shieldPct", mecha.energyShieldCapacity > 0
                    ? GameToolFormat.Round(mecha.energyShieldEnergy * 100.0 / mecha.energyShieldCapacity, 1) : 0);
            }
            payload.Set("mecha", mechaNode);

            GameToolFormat.SetLocation(payload, GameMain.localPlanet, player.position, "location");

            // 背包物品（StorageComponent/GRID）
            List<Common.Json.JsonValue> inventoryItems = new List<Common.Json.JsonValue>();
            StorageComponent package = player.package;
            if (package != null && package.grids != null)
            {
                // Scan length is the package size clipped to the grid array, or the whole array
                // when size is not positive. Slots with no item or a zero count are skipped.
                int capacity = package.size > 0 ? Math.Min(package.size, package.grids.Length) : package.grids.Length;
                for (int i = 0; i < capacity; i++)
                {
                    StorageComponent.GRID grid = package.grids[i];
                    if (grid.itemId <= 0 || grid.count <= 0)
                    {
                        continue;
                    }
                    Common.Json.JsonValue item = Common.Json.JsonValue.NewObject();
                    item.Set("id", grid.itemId);
                    item.Set("name", GameToolFormat.ItemName(grid.itemId));
                    item.Set("iconTag", GameToolFormat.ItemIconTag(grid.itemId));
                    item.Set("count", grid.count);
                    inventoryItems.Add(item);
                }
            }
            int offset = GameToolFormat.Offset(args);
            // Paging defaults to 40 entries and is capped at 100 by Limit.
            int limit = GameToolFormat.Limit(args, 40);
            int total = inventoryItems.Count;
            Common.Json.JsonValue[] slice = new Common.Json.JsonValue[0];
            int sliceLen = 0;
            // With 50 entries, offset 0 and limit 40 return 40 entries, truncated, with nextOffset
            // 40. Offset 40 then returns the last 10 with nextOffset -1. An offset at or past the
            // end returns an empty list and nextOffset -1.
            if (offset < total)
            {
                sliceLen = Math.Min(limit, total - offset);
                slice = new Common.Json.JsonValue[sliceLen];
                for (int i = 0; i < sliceLen; i++)
                {
                    slice[i] = inventoryItems[offset + i];
                }
            }
            Common.Json.JsonValue inventoryNode = Common.Json.JsonValue.NewObject();
            Common.Json.JsonValue itemsArr = Common.Json.JsonValue.NewArray();
            foreach (Common.Json.JsonValue value in slice)
            {
                itemsArr.Add(value);
            }
            inventoryNode.Set("items", itemsArr);
            inventoryNode.Set("total", total);
            inventoryNode.Set("offset", offset);
            inventoryNode.Set("limit", limit);
            inventoryNode.Set("truncated", offset + sliceLen < total);
            inventoryNode.Set("nextOffset", offset + sliceLen < total ? offset + sliceLen : -1);
            payload.Set("inventory", inventoryNode);

            // Recomputed from mecha rather than read back from mechaNode, and shown as a whole
            // percent.
            double energyPct = mecha != null && mecha.coreEnergyCap > 0
                ? mecha.coreEnergy * 100.0 / mecha.coreEnergyCap : 0;
            payload.Set("display", "能量 " + GameToolFormat.Round(energyPct, 0).ToString("0", CultureInfo.InvariantCulture)
                + "% · 背包 " + total.ToString(CultureInfo.InvariantCulture) + " 种");
            // Truncated and NextOffset repeat on the result itself the values written to the
            // inventory node.
            return new GameToolJobResult
            {
                Data = payload,
                Truncated = offset + sliceLen < total,
                NextOffset = offset + sliceLen < total ? offset + sliceLen : -1
            };
        }
    }
}
