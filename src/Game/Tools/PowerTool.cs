using System;
using System.Globalization;
using DallaTor.Common.Json;

namespace DallaTor.Game.Tools
{
    /// <summary>
    /// Implements game_get_power as a single synchronous build that sums every power network of one
    /// planet.
    /// </summary>
    internal sealed class PowerTool : IGameToolHandler
    {
        public string Name
        {
            get { return "game_get_power"; }
        }

        public int TimeoutMs
        {
            get { return 6000; }
        }

        public IGameToolJob Start(JsonValue args)
        {
            return new OneShotJob(delegate { return Build(args); });
        }

        private static GameToolJobResult Build(JsonValue args)
        {
            PlanetData planet = GameToolFormat.ResolvePlanet(args);
            if (planet == null)
            {
                throw new ArgumentException("找不到行星");
            }
            var data = JsonValue.NewObject();
            data.Set("planetId", planet.id);
            data.Set("planetName", planet.displayName ?? planet.name ?? string.Empty);
            PlanetFactory factory = planet.factory;
            // A missing factory or power system returns all zeros. Its satisfactionPct is 0, while
            // a loaded factory with no demand reports 100.
            if (factory == null || factory.powerSystem == null)
            {
                data.Set("factoryLoaded", false);
                data.Set("demandKw", 0);
                data.Set("servedKw", 0);
                data.Set("capacityKw", 0);
                data.Set("storedKwh", 0);
                data.Set("accumulatorKw", 0);
                data.Set("satisfactionPct", 0);
                data.Set("nets", JsonValue.NewArray());
                data.Set("display", "工厂未加载（远程行星）");
                return new GameToolJobResult { Data = data };
            }
            PowerSystem ps = factory.powerSystem;
            PowerNetwork[] pool = ps.netPool;
            long demand = 0L;
            long served = 0L;
            long capacity = 0L;
            long stored = 0L;
            long accum = 0L;
            var nets = JsonValue.NewArray();
            if (pool != null)
            {
                // Slot 0 is skipped. The loop is bounded by both netCursor and the array length,
                // so a cursor past the end cannot index out of range.
                for (int i = 1; i < ps.netCursor && i < pool.Length; i++)
                {
                    PowerNetwork net = pool[i];
                    if (net == null)
                    {
                        continue;
                    }
                    // Totals clamp negative values to 0. Per-net rows below use the raw values, so
                    // a net row can show a negative figure that added 0 to the total.
                    demand += Math.Max(0L, net.energyRequired);
                    served += Math.Max(0L, net.energyServed);
                    capacity += Math.Max(0L, net.energyCapacity);
                    stored += Math.Max(0L, net.energyStored);
                    // The accumulator total keeps its sign, so negative values from one net offset
                    // positive values from another.
                    accum += net.energyAccumulated;
                    var row = JsonValue.NewObject();
                    row.Set("id", net.id);
                    row.Set("demandKw", GameToolFormat.Round(GameToolFormat.Kw(net.energyRequired), 2));
                    row.Set("servedKw", GameToolFormat.Round(GameToolFormat.Kw(net.energyServed), 2));
                    row.Set("capacityKw", GameToolFormat.Round(GameToolFormat.Kw(net.energyCapacity), 2));
                    row.Set("storedKwh", GameToolFormat.Round(GameToolFormat.Kwh(net.energyStored), 2));
                    row.Set("accumulatorKw", GameToolFormat.Round(GameToolFormat.Kw(net.energyAccumulated), 2));
                    // A net with no demand counts as fully satisfied. For example, 750 served of
                    // 1000 required gives 75.0.
                    row.Set("satisfactionPct", net.energyRequired > 0L ? GameToolFormat.Round(net.energyServed * 100.0 / net.energyRequired, 1) : 100.0);
                    nets.Add(row);
                }
            }
            double demandKw = GameToolFormat.Kw(demand);
            double servedKw = GameToolFormat.Kw(served);
            double capacityKw = GameToolFormat.Kw(capacity);
            double storedKwh = GameToolFormat.Kwh(stored);
            double satisfaction = demand > 0L ? served * 100.0 / demand : 100.0;
            data.Set("factoryLoaded", true);
            data.Set("demandKw", GameToolFormat.Round(demandKw, 2));
            data.Set("servedKw", GameToolFormat.Round(servedKw, 2));
            data.Set("capacityKw", GameToolFormat.Round(capacityKw, 2));
            data.Set("storedKwh", GameToolFormat.Round(storedKwh, 2));
            data.Set("accumulatorKw", GameToolFormat.Round(GameToolFormat.Kw(accum), 2));
            data.Set("satisfactionPct", GameToolFormat.Round(satisfaction, 1));
            data.Set("demandDisplay", GameToolFormat.PowerDisplay(demandKw));
            data.Set("servedDisplay", GameToolFormat.PowerDisplay(servedKw));
            data.Set("capacityDisplay", GameToolFormat.PowerDisplay(capacityKw));
            data.Set("nets", nets);
            // Cursors start at 1, so cursor − 1 counts the slots issued after reserved slot 0. A
            // cursor of 0 clamps to 0.
            data.Set("generatorCount", Math.Max(0, ps.genCursor - 1));
            data.Set("consumerCount", Math.Max(0, ps.consumerCursor - 1));
            data.Set("accumulatorCount", Math.Max(0, ps.accCursor - 1));
            data.Set("display", "需求 " + GameToolFormat.PowerDisplay(demandKw) + " · 满足 " + GameToolFormat.Round(satisfaction, 0).ToString("0", CultureInfo.InvariantCulture) + "% · 储能 " + GameToolFormat.Round(storedKwh, 0).ToString("0", CultureInfo.InvariantCulture) + " kWh");
            return new GameToolJobResult { Data = data };
        }
    }
}
