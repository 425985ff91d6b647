/*
 * Places a location-tracking marker at a given latitude and longitude on the planet the player is
 * on. It then finds the id of the marker the game created, so undo can remove exactly that one.
 * Execute validates the planet and coordinates, turns them into a surface position and records the
 * warning system's cursor. It then asks the globe map to set tracking and scans forward from the
 * recorded cursor with FindLocationWarningId.
 */
using System;
using DallaTor.Common.Json;
using UnityEngine;

namespace DallaTor.Game.Tools
{
    /// <summary>
    /// 在当前行星放一个「定位标记」。
    /// 机制：UIGlobemap.SetLocationTracking 写入 WarningSystem.warningPool（signalId=519），
    /// 抵达附近或离开行星后由游戏自动清理；撤销时按标记 id 移除。
    /// </summary>
    internal sealed class PlaceMarkerTool : WriteToolBase
    {
        public override string Name { get { return "game_place_marker"; } }

        protected override GameToolJobResult Execute(JsonValue args)
        {
            if (!GameRefs.IsInGame)
            {
                throw Fail("当前不在游戏内");
            }
            var planet = GameMain.mainPlayer?.planetData;
            if (planet == null || !planet.factoryLoaded)
            {
                throw Fail("请先降落到行星表面");
            }
            var pidArg = args["planetId"];
            int requestedPlanetId = pidArg != null ? pidArg.AsInt(0) : 0;
            // planetId is optional. Zero or absent means the current planet, and any other planet
            // id is refused.
            if (requestedPlanetId > 0 && requestedPlanetId != planet.id)
            {
                throw Fail("定位标记只能放在玩家当前所在的行星");
            }
            var latArg = args["latitude"];
            var lonArg = args["longitude"];
            if (latArg == null || lonArg == null || latArg.IsNull || lonArg.IsNull)
            {
                throw Fail("需要 latitude 与 longitude");
            }
            double lat = latArg.AsDouble(double.NaN);
            double lon = lonArg.AsDouble(double.NaN);
            // AsDouble falls back to NaN, so non-numeric input is caught here. The range checks
            // below are inclusive, so values such as 90 and -180 pass.
            if (double.IsNaN(lat) || double.IsNaN(lon))
            {
                throw Fail("latitude/longitude 必须是数字");
            }
            if (lat < -90 || lat > 90)
            {
                throw Fail("latitude 必须在 -90..90");
            }
            if (lon < -180 || lon > 180)
            {
                throw Fail("longitude 必须在 -180..180");
            }

            var globemap = UIRoot.instance != null ? UIRoot.instance.uiGame?.globemap : null;
            if (globemap == null)
            {
                throw Fail("行星视图尚未就绪");
            }

            // 高度：非气态行星取地形修正高度，略高于地表 0.2
            var position = GameToolFormat.PositionFromLatLon(planet, lat, lon, 0d);
            // Gas planets keep the zero-height position. On other planets the direction is kept
            // and the radius becomes the modified terrain height plus 0.2.
            if (planet.type != EPlanetType.Gas && planet.data != null)
            {
                float h = planet.data.QueryModifiedHeight(position);
                position = position.normalized * (h + 0.2f);
            }

            // 记录放置前的游标，用于找回新放置的标记
            var ws = GameMain.data?.warningSystem;
            // With no warning system, the scan start falls back to 1. The cursor must be read
            // before SetLocationTracking so that older markers lie outside the scanned range.
            int before = ws != null ? ws.warningCursor : 1;
            globemap.SetLocationTracking(planet.id, position, 519);

            // 从放置前的游标起查找新的标记（signalId=519）
            int effectId = FindLocationWarningId(before);
            if (effectId <= 0)
            {
                throw Fail("放置定位标记失败");
            }
            WriteActionStack.Push("移除刚放置的定位标记", () =>
            {
                // The warning system is looked up again at undo time, and nothing happens if it is
                // gone. effectId is the id captured from this placement.
                var sys = GameMain.data?.warningSystem;
                if (sys != null)
                {
                    // 按标记 id 精确清除
                    sys.RemoveWarningData(effectId);
                }
            });
            return Ok("已在 " + planet.displayName + " 放置定位标记（抵达附近或离开行星后消失）");
        }

        /// <summary>从 fromId 起查找 id 最小的、仍处于作用中的 signalId 519 标记。</summary>
        private static int FindLocationWarningId(int fromId)
        {
            // Scans slots from max(1, fromId) up to, but not including, the current cursor. It
            // returns the first slot whose stored id matches its index, whose signal is 519 and
            // whose state is positive. A result of 0 means none was found, which Execute reports
            // as failure.
            var ws = GameMain.data?.warningSystem;
            if (ws == null)
            {
                return 0;
            }
            for (int id = Math.Max(1, fromId); id < ws.warningCursor; id++)
            {
                var w = ws.warningPool[id];
                if (w.id == id && w.signalId == 519 && w.state > 0)
                {
                    return id;
                }
            }
            return 0;
        }
    }
}
