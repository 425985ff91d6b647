/*
 * Reads a target id, optionally prefixed with planet:, star:, entity: or building:, and works out
 * whether it names a planet, a star or a building on the player's current planet. It then opens
 * the matching view and moves that view's camera there without moving the player. Each branch
 * notes whether its view was already open before this call. It then pushes an undo onto
 * WriteActionStack that closes the view only if this call opened it. Every failure is thrown
 * through Fail.
 */
using System;
using System.Globalization;
using DallaTor.Common.Json;
using UnityEngine;

namespace DallaTor.Game.Tools
{
    /// <summary>
    /// 把镜头视角（只是视角，不传送玩家）聚焦到一颗行星/恒星/建筑。自动按 id 判定；
    /// 显式 planet:/star:/entity: 前缀时就按指定的来。说明：读 id 解析（不是取"当前选中目标"）。
    /// 当前所在行星用行星视图的 MoveToViewTargetTwoStep；其他行星在星图里先 SetViewStar 再用星图相机 SetViewTarget；
    /// 恒星用 UIStarmap.SetViewStar；建筑在行星视图里按其位置聚焦。会先打开对应视图；撤销只能关掉这个工具打开的那个界面。
    /// </summary>
    internal sealed class FocusCameraTool : WriteToolBase
    {
        public override string Name => "game_focus_camera";

        protected override GameToolJobResult Execute(JsonValue args)
        {
            if (!GameRefs.IsInGame || GameMain.mainPlayer == null)
            {
                throw Fail("当前不在游戏内");
            }

            // A missing or non-string target becomes an empty string here, so it is rejected by
            // the blank check below.
            string raw = (args["target"].AsString(null) ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(raw))
            {
                throw Fail("target 不能为空");
            }

            string forced = null;
            string idText = raw;
            // Requiring colon > 0 means a leading colon is not a prefix. An unknown prefix such as
            // "foo:5" keeps the whole text, which then fails to parse as an int. For example,
            // "Building: 12" gives the prefix "building", which maps to "entity", and the id text
            // "12".
            int colon = raw.IndexOf(':');
            if (colon > 0)
            {
                string prefix = raw.Substring(0, colon).Trim().ToLowerInvariant();
                if (prefix == "planet" || prefix == "star" || prefix == "entity" || prefix == "building")
                {
                    forced = prefix == "building" ? "entity" : prefix;
                    idText = raw.Substring(colon + 1).Trim();
                }
            }
            // Only positive ids pass, so an id of 0 or below is rejected before any lookup.
            if (!int.TryParse(idText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int id) || id <= 0)
            {
                throw Fail("target 必须是目标 id，或 planet:/star:/entity: 前缀");
            }

            GalaxyData galaxy = GameMain.galaxy;
            Player player = GameMain.mainPlayer;
            PlanetData currentPlanet = player.planetData;

            // 建筑（行星上的实体）
            EntityData[] pool = currentPlanet?.factory?.entityPool;
            // The pool is null when the player has no current planet or factory. The id must fall
            // inside the pool, and its slot must hold a non-zero id to count as a live building.
            bool entityValid = pool != null && id < pool.Length && pool[id].id != 0;
            // 行星/恒星
            PlanetData planet = galaxy?.PlanetById(id);
            StarData star = galaxy?.StarById(id);

            // 判定 kind
            if (forced == null)
            {
                // id 既是当前行星又是其上的建筑时，按建筑处理
                if (planet != null && !(entityValid && currentPlanet != null && planet.id == currentPlanet.id))
                {
                    forced = "planet";
                }
                else if (entityValid)
                {
                    forced = "entity";
                }
                else if (planet != null)
                {
                    forced = "planet";
                }
                else if (star != null)
                {
                    forced = "star";
                }
            }

            if (forced == "planet")
            {
                if (planet == null) throw Fail("找不到该行星");
                UIGame uiGame = UIRoot.instance != null ? UIRoot.instance.uiGame : null;
                if (uiGame == null) throw Fail("UIGame 尚未就绪");
                bool atCurrent = currentPlanet != null && planet.id == currentPlanet.id;
                // When the target is the planet the player is on, the planet view is used instead
                // of the starmap.
                if (atCurrent)
                {
                    bool wasPlanetView = uiGame.globemap != null && uiGame.globemap.active;
                    if (!wasPlanetView)
                    {
                        uiGame.OpenGlobemap();
                        if (uiGame.globemap == null || !uiGame.globemap.active)
                        {
                            throw Fail("无法进入行星视图");
                        }
                    }
                    // 镜头聚焦到自己脚下
                    uiGame.globemap.MoveToViewTargetTwoStep(player.position, 60f);
                    // wasPlanetView was captured before opening, so the undo leaves a view that
                    // the user had already opened.
                    WriteActionStack.Push("关闭行星视图", delegate
                    {
                        if (!wasPlanetView && uiGame.globemap != null)
                        {
                            uiGame.ShutGlobemap();
                        }
                    });
                    return Ok(string.Format("已进入行星视图并聚焦 {0}（#{1}）", planet.displayName, planet.id));
                }
                else
                {
                    // This flag is read before OpenStarmap, so the undo can tell whether this call
                    // opened the map.
                    bool wasOpen = uiGame.starmap != null && uiGame.starmap.active;
                    uiGame.OpenStarmap();
                    if (uiGame.starmap == null) throw Fail("星图尚未就绪");
                    // The starmap first centres on the planet's star, and then its camera targets
                    // the planet itself.
                    uiGame.starmap.SetViewStar(planet.star, true);
                    StarmapCamera sc = uiGame.starmap.screenCameraController;
                    if (sc == null) throw Fail("星图相机尚未就绪");
                    // For a realRadius of 200, the distance is 200 × 0.00025 × 6 = 0.3. The same
                    // value is passed for both distance arguments.
                    double distance = planet.realRadius * 0.00025 * 6.0;
                    sc.SetViewTarget(planet, null, null, null, VectorLF3.zero, distance, distance, true, false);
                    WriteActionStack.Push("关闭星图", delegate
                    {
                        if (!wasOpen && uiGame.starmap != null)
                        {
                            uiGame.starmap._Close();
                        }
                    });
                    return Ok(string.Format("已聚焦行星 {0}（#{1}）", planet.displayName, planet.id));
                }
            }

            if (forced == "star")
            {
                if (star == null) throw Fail("找不到该星系");
                UIGame uiGame = UIRoot.instance != null ? UIRoot.instance.uiGame : null;
                if (uiGame == null) throw Fail("UIGame 尚未就绪");
                bool wasOpen = uiGame.starmap != null && uiGame.starmap.active;
                uiGame.OpenStarmap();
                if (uiGame.starmap == null) throw Fail("星图尚未就绪");
                uiGame.starmap.SetViewStar(star, true);
                WriteActionStack.Push("关闭星图", delegate
                {
                    if (!wasOpen && uiGame.starmap != null)
                    {
                        uiGame.starmap._Close();
                    }
                });
                return Ok(string.Format("已聚焦星系 {0}（#{1}）", star.displayName, star.id));
            }

            if (forced == "entity")
            {
                if (!entityValid) throw Fail("当前行星上找不到该建筑");
                UIGame uiGame = UIRoot.instance != null ? UIRoot.instance.uiGame : null;
                if (uiGame == null || uiGame.globemap == null) throw Fail("UIGame 尚未就绪");
                bool wasPlanetView = uiGame.globemap.active;
                if (!wasPlanetView)
                {
                    uiGame.OpenGlobemap();
                    if (!uiGame.globemap.active)
                    {
                        throw Fail("无法进入行星视图");
                    }
                }
                EntityData entity = pool[id];
                // The height is the building's distance from the planet centre, minus the radius,
                // plus 20, and never less than 20. With a radius of 200, a magnitude of 202 gives
                // 22, while 195 gives 15, which is raised to 20.
                float height = Mathf.Max(20f, entity.pos.magnitude - currentPlanet.realRadius + 20f);
                uiGame.globemap.MoveToViewTargetTwoStep(entity.pos, height);
                WriteActionStack.Push("关闭行星视图", delegate
                {
                    if (!wasPlanetView && uiGame.globemap != null)
                    {
                        uiGame.ShutGlobemap();
                    }
                });
                return Ok(string.Format("已进入行星视图并聚焦建筑 #{0}；退出行星视图后注视自动结束", id));
            }

            // This is reached only for an unprefixed id that matched no planet, star or building,
            // because every prefix sets one of the three handled kinds.
            throw Fail("target 类型不明确；请用 planet:/star:/entity: 前缀");
        }
    }
}
