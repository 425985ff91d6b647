// An example BepInEx plug-in loaded beside DallaTor: a stockpile of items counted per name. Its
// public static methods (StockpileApi) are declared as assistant tools in DallaTor.tools.json next
// to its DLL; DallaTor offers them once the player enables this mod in Settings · tools.
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;

namespace ExampleMod
{
    /// <summary>Each grade counts as this many items.</summary>
    public enum Grade { Normal = 1, Fine = 2, Rare = 5 }

    [BepInPlugin(Guid, "Stockpile", "1.2.0")]
    public class StockpilePlugin : BaseUnityPlugin
    {
        public const string Guid = "example.stockpile";

        internal static ConfigEntry<int> MaxPerCall;
        internal static ConfigEntry<bool> Announce;
        internal static ConfigEntry<string> Unit;
        internal static BepInEx.Logging.ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            MaxPerCall = Config.Bind("General", "MaxPerCall", 100, "Most items one Add may put in");
            Announce = Config.Bind("General", "Announce", true, "Log every change of the stockpile");
            Unit = Config.Bind("Display", "Unit", "pcs", "Unit written after counts");
            Log.LogInfo("Stockpile loaded");
        }
    }

    /// <summary>The mod's public API: plain static methods with simple parameters.</summary>
    public static class StockpileApi
    {
        private static readonly Dictionary<string, long> Stock = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

        /// <summary>How many of the item the stockpile holds (read).</summary>
        public static long Count(string item)
        {
            long n;
            return Stock.TryGetValue(item ?? string.Empty, out n) ? n : 0;
        }

        /// <summary>Puts amount × grade items in and returns the new count (write).</summary>
        public static long Add(string item, int amount, Grade grade)
        {
            int max = StockpilePlugin.MaxPerCall != null ? StockpilePlugin.MaxPerCall.Value : 100;
            if (amount < 1 || amount > max) throw new ArgumentOutOfRangeException(nameof(amount), "amount must be 1.." + max);
            return Change(item, (long)amount * (int)grade);
        }

        /// <summary>Takes back what Add put in (the undo of Add); never below zero.</summary>
        public static long Remove(string item, int amount, Grade grade)
        {
            return Change(item, -Math.Min(Count(item), (long)amount * (int)grade));
        }

        private static long Change(string item, long delta)
        {
            if (string.IsNullOrEmpty(item)) throw new ArgumentException("item is required");
            long n = Count(item) + delta;
            Stock[item] = n;
            if (StockpilePlugin.Announce != null && StockpilePlugin.Announce.Value)
                StockpilePlugin.Log?.LogInfo(item + ": " + n + " " + StockpilePlugin.Unit.Value);
            return n;
        }
    }
}
