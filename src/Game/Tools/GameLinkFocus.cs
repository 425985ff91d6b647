/*
 * Moves the game's own map UI onto a target given as a Kind string plus numeric ids. Focus
 * dispatches on Kind to a planet, vein or building routine. Planets are shown on the starmap,
 * first by star and then by planet. Veins and buildings are shown only on the globe map of the
 * planet the player is on. Each failure, including a caught exception, is logged where it is
 * thrown and reported as false.
 */
using System;
using UnityEngine;

namespace DallaTor.Game.Tools
{
    /// <summary>
    /// 在客户端 UI 上聚焦游戏对象：打开/切换全局星图并飞到目标。
    /// 焦点内容只来自 GameMain.galaxy / player / UIRoot 的游戏对象。
    /// </summary>
    internal static class GameLinkFocus
    {
        /// <summary>
        /// 聚焦一个游戏目标。返回是否已尝试执行（目标不存在返回 false）。
        /// </summary>
        public static bool Focus(GameTether.Target target)
        {
            if (target == null)
            {
                return false;
            }
            // Exceptions from any focus routine are caught here, so the caller only ever sees true
            // or false.
            try
            {
                Plugin.Log.LogInfo($"[link] 聚焦 {target.Kind} planet={target.PlanetId} target={target.TargetId}");
                if (target.Kind == "building")
                {
                    return FocusBuilding(target);
                }
                if (target.Kind == "vein")
                {
                    return FocusVein(target);
                }
                if (target.Kind == "planet")
                {
                    return FocusPlanet(target);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[link] 聚焦 {target.Kind} 失败：{ex.GetType().Name}: {ex.Message}");
            }
            // Reached when Kind is not building, vein or planet, or after an exception has been
            // caught and logged.
            return false;
        }

        private static bool FocusPlanet(GameTether.Target target)
        {
            UIGame ui = UIRoot.instance != null ? UIRoot.instance.uiGame : null;
            GalaxyData galaxy = GameMain.galaxy;
            if (ui == null || galaxy == null)
            {
                return false;
            }

            PlanetData planet = galaxy.PlanetById(target.PlanetId);
            if (planet == null)
            {
                return false;
            }

            Plugin.Log.LogInfo("[link] 打开星图前 starmap=" + (ui.starmap == null ? "null" : "有"));
            // The starmap null check comes only after OpenStarmap, so a starmap that is null
            // beforehand still has a chance to appear. If it is still null, the focus gives up.
            ui.OpenStarmap();
            if (ui.starmap == null)
            {
                return false;
            }
            Plugin.Log.LogInfo($"[link] 星图已开 inited={ui.starmap.inited} active={ui.starmap.active}");
            // 先 SetViewStar，再 SetViewTarget（行星层级）
            ui.starmap.SetViewStar(planet.star, true);
            Plugin.Log.LogInfo($"[link] SetViewStar 完成 star={planet.star?.id ?? -1}");
            StarmapCamera cam = ui.starmap.screenCameraController;
            if (cam == null)
            {
                return false;
            }
            // Camera distance scales with planet radius: a realRadius of 200 gives 200 × 0.00025 ×
            // 6 = 0.3, which is passed as both distance arguments.
            double camDist = planet.realRadius * 0.00025 * 6.0;
            if (camDist > 0)
            {
                cam.SetViewTarget(planet, null, null, null, VectorLF3.zero, camDist, camDist, true, false);
                Plugin.Log.LogInfo($"[link] SetViewTarget 完成 radius={camDist:F3}");
                return true;
            }
            // A non-positive distance (zero radius) skips the camera move, and success then just
            // means the starmap is showing.
            return ui.starmap.active;
        }

        private static bool FocusVein(GameTether.Target target)
        {
            Player player = GameMain.mainPlayer;
            UIGame ui = UIRoot.instance != null ? UIRoot.instance.uiGame : null;
            if (player == null || ui == null)
            {
                return false;
            }
            PlanetData planet = player.planetData;
            // Veins are read from the factory of the planet the player is on. A target on any
            // other planet, or on one with no factory, is refused.
            if (planet == null || planet.id != target.PlanetId || planet.factory == null)
            {
                return false;
            }
            PlanetFactory factory = planet.factory;
            if (factory.veinPool == null || target.TargetId <= 0 || target.TargetId >= factory.veinPool.Length)
            {
                return false;
            }
            VeinData vein = factory.veinPool[target.TargetId];
            // Slot 0 and out-of-range ids were rejected above. Here the slot's own id must equal
            // the requested id, which rules out a slot holding a different vein or none.
            if (vein.id != target.TargetId || ui.globemap == null)
            {
                return false;
            }
            // The globe map is opened only if it is not already active, and the focus fails if
            // opening it does not make it active.
            if (!ui.globemap.active)
            {
                ui.OpenGlobemap();
                if (!ui.globemap.active)
                {
                    return false;
                }
            }
            // View length is the point's height above the surface plus 20, never below 20. A vein
            // at magnitude 203 on a radius-200 planet gives 23; one at or below the surface gives
            // 20.
            float length = Mathf.Max(20f, vein.pos.magnitude - planet.realRadius + 20f);
            ui.globemap.MoveToViewTargetTwoStep(vein.pos, length);
            return true;
        }

        private static bool FocusBuilding(GameTether.Target target)
        {
            Player player = GameMain.mainPlayer;
            UIGame ui = UIRoot.instance != null ? UIRoot.instance.uiGame : null;
            if (player == null || ui == null)
            {
                return false;
            }

            // 建筑只能在当前本地行星的 factory 上聚焦
            PlanetData planet = player.planetData;
            if (planet == null || planet.id != target.PlanetId)
            {
                return false;
            }
            PlanetFactory factory = planet.factory;
            if (factory == null || !EntityToolUtil.HasEntity(factory, target.TargetId))
            {
                return false;
            }

            if (ui.globemap == null)
            {
                return false;
            }
            if (!ui.globemap.active)
            {
                ui.OpenGlobemap();
                if (!ui.globemap.active)
                {
                    return false;
                }
            }

            // HasEntity has already vouched for this id, so the pool is indexed directly. The
            // distance rule is the same one FocusVein uses.
            EntityData entity = factory.entityPool[target.TargetId];
            float length = Mathf.Max(20f, entity.pos.magnitude - planet.realRadius + 20f);
            ui.globemap.MoveToViewTargetTwoStep(entity.pos, length);
            return true;
        }
    }
}
