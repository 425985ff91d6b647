/*
 * Keeps an ordered list of up to 20 tether targets (planets, buildings and ore veins) that point
 * the mech toward places, and exposes tool commands that add, clear and list them. The Add methods
 * check a target against the live factory pools, build a display record, reject duplicates by key
 * and raise Added and Changed. Each Update call places or refreshes a warning marker for building
 * and vein targets on the player's current planet. It also drops targets that vanished or were
 * reached, clears everything on a right-click over the marker's location icon, and aims the
 * navigation indicator at the newest target on another planet. The navigation indicator is cleared
 * only while shared static state records that this class set it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using DallaTor.Common.Json;
using UnityEngine;
using UnityEngine.UI;

namespace DallaTor.Game.Tools
{
    /// <summary>
    /// 方位指示：为机甲建立指向行星、建筑或矿脉的指示。
    /// </summary>
    internal static class GameTether
    {
        /// <summary>
        /// Display and identity record for one target. Key joins kind, planet id and target id,
        /// e.g. a vein with id 7 on planet 103 gives "vein:103:7", and a planet target gives
        /// "planet:103:103" because both ids are the planet id.
        /// </summary>
        public sealed class Target
        {
            public string Kind;        // "planet" | "building" | "vein"
            public int TargetId;
            public int PlanetId;
            public string Name;
            public string Subtitle;
            public string Description;
            public string IconLabel;
            public Sprite MainIcon;
            public Sprite RecipeIcon;
            public string Key { get { return Kind + ":" + PlanetId + ":" + TargetId; } }
        }

        /// <summary>
        /// Cap shared by the three Add methods and ReAdd. When it is reached, each of them returns
        /// false until something is removed.
        /// </summary>
        private const int MaxTargets = 20;
        /// <summary>
        /// These three values together tag the warnings this class creates. IsOwnedWarningAlive and
        /// SanitizeInvalidWarnings match on them, and IsWarningLocationHovered matches on the
        /// signal id alone.
        /// </summary>
        private const int TetherWarningObjectId = -51901;
        private const int TetherWarningFactoryId = -6;
        private const int TetherWarningSignalId = 519;
        /// <summary>
        /// Entries are kept in insertion order with the newest at the end. List and
        /// UpdateNavigation walk the list backwards, so the newest target comes first.
        /// </summary>
        private static readonly System.Collections.Generic.List<Entry> Entries = new System.Collections.Generic.List<Entry>();
        /// <summary>
        /// The astro id this class last wrote into the navigation indicator. It is only meaningful
        /// while _navOwned is true.
        /// </summary>
        private static int _navAstroId;
        /// <summary>
        /// True only after UpdateNavigation wrote the indicator itself. It keeps Clear, Remove and
        /// UpdateNavigation from wiping an indicator the player set.
        /// </summary>
        private static bool _navOwned = false;
        // 最近一次探测到光带定位按钮的悬停状态。
        private static bool _locationIconHovered;

        /// <summary>
        /// Pairs a target with the id of the warning marker currently drawn for it.
        /// </summary>
        private sealed class Entry
        {
            public Target Info;
            /// <summary>
            /// A value of 0 means no marker. RemoveWarning resets it to 0, and EnsureWarning sets
            /// it when a marker is created.
            /// </summary>
            public int WarningId;
        }

        /// <summary>
        /// Set by AddVein, AddPlanet and AddBuilding after a successful add. The tool classes read
        /// it to build their replies. ReAdd does not change it.
        /// </summary>
        public static Target LastAdded
        {
            get { return _lastAdded; }
        }
        private static Target _lastAdded;
        /// <summary>
        /// Handler exceptions are swallowed. Because Added and Changed are raised in the same try
        /// block, a throwing Added handler means Changed is not raised for that add.
        /// </summary>
        public static event Action<Target> Added;
        public static event Action Changed;

        /// <summary>
        /// Compares by Key rather than by reference, so a new Target with the same kind, planet and
        /// id counts as already present.
        /// </summary>
        public static bool Contains(Target target)
        {
            if (target == null) return false;
            return Entries.Exists(delegate(Entry e) { return e.Info.Key == target.Key; });
        }

        /// <summary>
        /// Removes each marker before emptying the list so that no warning is left orphaned. It
        /// also resets the hover memory and releases the navigation indicator, then raises only
        /// Changed.
        /// </summary>
        public static void Clear()
        {
            foreach (Entry e in Entries) RemoveWarning(e);
            Entries.Clear();
            _locationIconHovered = false;
            ClearNavigationIfOwned();
            try { if (Changed != null) Changed(); } catch { }
        }

        /// <summary>只清除由方位指示自己设置的导航指示。</summary>
        private static void ClearNavigationIfOwned()
        {
            try
            {
                PlayerNavigation nav = (GameMain.mainPlayer != null) ? GameMain.mainPlayer.navigation : null;
                // The extra comparison with _navAstroId leaves the indicator alone if something
                // else has since pointed it elsewhere, even while ownership is still recorded.
                if (nav != null && _navOwned && nav.indicatorAstroId == _navAstroId)
                    nav.indicatorAstroId = 0;
            }
            catch { }
            // Ownership is dropped in every case, including when the indicator was not touched or
            // the lookup threw.
            _navAstroId = 0;
            _navOwned = false;
        }

        /// <summary>
        /// Validates the vein slot and builds the target text. The subtitle holds the amount,
        /// latitude and longitude, and the description holds the star and planet names. Failures
        /// come back through error, including exception messages.
        /// </summary>
        public static bool AddVein(PlanetData planet, int veinId, out string error)
        {
            error = null;
            try
            {
                // Slot 0 and out-of-range ids are rejected before the pool is indexed.
                if (planet == null || planet.factory == null || planet.factory.veinPool == null ||
                    veinId <= 0 || veinId >= planet.factory.veinPool.Length)
                {
                    error = "找不到矿脉 #" + veinId.ToString(CultureInfo.InvariantCulture);
                    return false;
                }
                VeinData vein = planet.factory.veinPool[veinId];
                // A slot whose stored id differs from its index holds no live vein with that id.
                if (vein.id != veinId) { error = "矿脉已失效"; return false; }
                VeinProto proto = LDB.veins != null ? LDB.veins.Select((int)vein.type) : null;
                // A position that is almost zero falls back to straight up, which yields latitude
                // 90°, instead of normalizing a zero vector.
                Vector3 dir = vein.pos.sqrMagnitude > 1e-6f ? vein.pos.normalized : Vector3.up;
                // Latitude is asin of the unit y component in degrees. For example, dir (0, 0.5,
                // 0.866) gives asin(0.5) = 30°.
                float lat = Mathf.Asin(Mathf.Clamp(dir.y, -1f, 1f)) * 57.29578f;
                // Longitude is measured from the -z axis toward +x. dir (0, 0, -1) gives atan2(0,
                // 1) = 0°, and dir (1, 0, 0) gives 90°.
                float lon = Mathf.Atan2(dir.x, -dir.z) * 57.29578f;
                string veinName = proto != null ? proto.name : GameToolFormat.VeinName(vein.type);
                var target = new Target
                {
                    Kind = "vein",
                    TargetId = veinId,
                    PlanetId = planet.id,
                    Name = veinName,
                    Subtitle = "（储量 " + vein.amount.ToString(CultureInfo.InvariantCulture) +
                        "，纬度 " + lat.ToString("0.00", CultureInfo.InvariantCulture) + "°，经度 " +
                        lon.ToString("0.00", CultureInfo.InvariantCulture) + "°）",
                    Description = (planet.star != null ? planet.star.displayName : string.Empty) + " · " + planet.displayName,
                    IconLabel = "#" + veinId.ToString(CultureInfo.InvariantCulture),
                    MainIcon = proto != null ? proto.iconSprite : null
                };
                // The duplicate check runs before the capacity check, so a duplicate reports the
                // duplicate message even when the list is full.
                if (Entries.Exists(delegate(Entry e) { return e.Info.Key == target.Key; }))
                { error = "该矿脉已经在方位指示中"; return false; }
                if (Entries.Count >= MaxTargets)
                { error = "方位指示最多 " + MaxTargets + " 个，请先清除一些"; return false; }
                Entries.Add(new Entry { Info = target });
                _lastAdded = target;
                // Raises Added and then Changed.
                NotifyTetherChanged(target);
                return true;
            }
            catch (Exception ex) { error = ex.Message; return false; }
        }

        /// <summary>方位指示：机甲指向任意行星。</summary>
        public static bool AddPlanet(PlanetData planet, out string error)
        {
            error = null;
            try
            {
                // Planet targets are refused until the player's navigation exists, since
                // UpdateNavigation steers through it.
                if (GameMain.mainPlayer == null || GameMain.mainPlayer.navigation == null)
                { error = "机甲导航尚未就绪"; return false; }
                // Both helpers swallow their own exceptions and return null on failure.
                Sprite ic = TryPlanetIcon(planet);
                string memo = TryPlanetMemo(planet);
                // An empty memo shows a placeholder, and an empty type string falls back to the
                // planet name for the icon label.
                var target = new Target
                {
                    Kind = "planet",
                    TargetId = planet.id,
                    PlanetId = planet.id,
                    Name = planet.displayName,
                    Subtitle = planet.star != null ? planet.star.displayName : string.Empty,
                    Description = string.IsNullOrEmpty(memo) ? "暂无备忘录" : memo,
                    IconLabel = string.IsNullOrEmpty(planet.typeString) ? planet.displayName : planet.typeString,
                    MainIcon = ic
                };
                if (Entries.Exists(delegate(Entry e) { return e.Info.Key == target.Key; }))
                { error = "该星球已经在方位指示中"; return false; }
                if (Entries.Count >= MaxTargets)
                { error = "方位指示最多 " + MaxTargets + " 个，请先清除一些"; return false; }
                Entries.Add(new Entry { Info = target });
                _lastAdded = target;
                NotifyTetherChanged(target);
                return true;
            }
            catch (Exception ex) { error = ex.Message; return false; }
        }

        /// <summary>方位指示：机甲指向任意建筑。</summary>
        public static bool AddBuilding(PlanetFactory factory, PlanetData planet, int entityId, out string error)
        {
            error = null;
            try
            {
                // HasEntity guards the index into entityPool that follows.
                if (factory == null || !EntityToolUtil.HasEntity(factory, entityId))
                { error = "找不到建筑 #" + entityId.ToString(CultureInfo.InvariantCulture); return false;
                }
                EntityData entity = factory.entityPool[entityId];
                // As with veins, a slot whose stored id differs from the requested id is treated
                // as stale.
                if (entity.id != entityId) { error = "建筑已失效"; return false; }
                // Item1 is the building's item icon and Item2 is the current recipe icon, which is
                // null for non-assemblers or when no recipe is set.
                var icons = TryBuildingIcons(factory, entity);
                Sprite main = icons.Item1;
                Sprite recipe = icons.Item2;
                var target = new Target
                {
                    Kind = "building",
                    TargetId = entityId,
                    PlanetId = planet.id,
                    Name = EntityToolUtil.ProtoName(entity.protoId),
                    Subtitle = planet.displayName,
                    Description = GameLinkCardInfo.Describe(factory, entity),
                    IconLabel = "#" + entityId.ToString(CultureInfo.InvariantCulture),
                    MainIcon = main,
                    RecipeIcon = recipe
                };
                // For buildings without an assembler, the target is passed to
                // GameLinkCardInfo.ResolveIcons after the icons from TryBuildingIcons are
                // assigned.
                if (entity.assemblerId <= 0) GameLinkCardInfo.ResolveIcons(factory, entity, target);
                if (Entries.Exists(delegate(Entry e) { return e.Info.Key == target.Key; }))
                { error = "该建筑已经在方位指示中"; return false; }
                if (Entries.Count >= MaxTargets)
                { error = "方位指示最多 " + MaxTargets + " 个，请先清除一些"; return false; }
                Entries.Add(new Entry { Info = target });
                _lastAdded = target;
                // Same event sequence as NotifyTetherChanged: Added, then Changed, inside one try
                // block.
                try { if (Added != null) Added(target); if (Changed != null) Changed(); } catch { }
                return true;
            }
            catch (Exception ex) { error = ex.Message; return false; }
        }

        /// <summary>行星主题图标：themes.Select(planet.theme).uiIconSprite[planet.style % 长度]。</summary>
        private static Sprite TryPlanetIcon(PlanetData planet)
        {
            try
            {
                // The style value picks one sprite from the theme's icon set by modulo. For
                // example, style 5 with 3 sprites gives index 2.
                ThemeProto tp = LDB.themes != null ? LDB.themes.Select(planet.theme) : null;
                if (tp != null && tp.uiIconSprite != null && tp.uiIconSprite.Length > 0)
                    return tp.uiIconSprite[planet.style % tp.uiIconSprite.Length];
            }
            catch { }
            return null;
        }

        /// <summary>行星备忘录：planet.factory.digitalSystem.planetTodo.content。</summary>
        private static string TryPlanetMemo(PlanetData planet)
        {
            try
            {
                PlanetFactory pf = planet.factory;
                if (pf != null && pf.digitalSystem != null && pf.digitalSystem.planetTodo != null)
                    return pf.digitalSystem.planetTodo.content;
            }
            catch { }
            return null;
        }

        /// <summary>主图标=建筑物品图标，配方图标=制造设备当前配方的图标。</summary>
        private static Tuple<Sprite, Sprite> TryBuildingIcons(PlanetFactory factory, EntityData entity)
        {
            try
            {
                ItemProto ip = LDB.items != null ? LDB.items.Select((int)entity.protoId) : null;
                Sprite main = ip != null ? ip.iconSprite : null;
                Sprite recipe = null;
                // The recipe is read only when the assembler id indexes inside assemblerPool. A
                // recipe id of 0 or less means no recipe and leaves recipe null.
                if (entity.assemblerId > 0 && factory.factorySystem != null && entity.assemblerId < factory.factorySystem.assemblerPool.Length)
                {
                    int rid = factory.factorySystem.assemblerPool[entity.assemblerId].recipeId;
                    RecipeProto rp = rid > 0 && LDB.recipes != null ? LDB.recipes.Select(rid) : null;
                    if (rp != null) recipe = rp.iconSprite;
                }
                // If anything throws, both icons come back null instead of an error.
                return Tuple.Create(main, recipe);
            }
            catch { }
            return Tuple.Create((Sprite)null, (Sprite)null);
        }


        /// <summary>
        /// Raises Added and Changed after an add. One throwing handler stops the rest, and nothing
        /// escapes.
        /// </summary>
        private static void NotifyTetherChanged(Target target)
        {
            try { if (Added != null) Added(target); if (Changed != null) Changed(); } catch { }
        }

        /// <summary>
        /// Re-inserts an existing Target object without rebuilding its text. It fails on null, a
        /// duplicate key or a full list, and it leaves LastAdded unchanged.
        /// </summary>
        public static bool ReAdd(Target target)
        {
            if (target == null || Contains(target) || Entries.Count >= MaxTargets)
                return false;
            Entries.Add(new Entry { Info = target });
            try { if (Added != null) Added(target); if (Changed != null) Changed(); } catch { }
            return true;
        }
        /// <summary>
        /// Keys are unique in the list, so the method returns after the first match.
        /// </summary>
        public static bool Remove(Target target)
        {
            if (target == null) return false;
            for (int i = 0; i < Entries.Count; i++)
            {
                if (Entries[i].Info.Key != target.Key) continue;
                // The marker is removed before the entry so that it does not outlive the list.
                RemoveWarning(Entries[i]);
                Entries.RemoveAt(i);
                try
                {
                    PlayerNavigation nav = (GameMain.mainPlayer != null) ? GameMain.mainPlayer.navigation : null;
                    // Navigation is released only if the indicator is currently on this target's
                    // planet. ClearNavigationIfOwned also requires that this class set it.
                    if (nav != null && _navOwned && nav.indicatorAstroId == targetPlanetAstro(target))
                        ClearNavigationIfOwned();
                }
                catch { }
                // Only Changed is raised. Added is not raised on removal.
                try { if (Changed != null) Changed(); } catch { }
                return true;
            }
            return false;
        }

        /// <summary>刷新一条指示目标的名称、副标题、描述与图标。</summary>
        public static void RefreshInfo(Target target)
        {
            // Rebuilds display text from live game data by kind. If the planet, vein or building
            // can no longer be found, the old values stay as they were.
            if (target == null) return;
            try
            {
                // For planets, name, star name and memo are always rewritten. The icon is only
                // replaced when a theme sprite is found.
                if (target.Kind == "planet")
                {
                    PlanetData p = GameMain.galaxy != null ? GameMain.galaxy.PlanetById(target.PlanetId) : null;
                    if (p == null) return;
                    target.Name = p.displayName;
                    target.Subtitle = p.star != null ? p.star.displayName : string.Empty;
                    target.Description = PlanetMemo(p);
                    ThemeProto tp = LDB.themes != null ? LDB.themes.Select(p.theme) : null;
                    if (tp != null && tp.uiIconSprite != null && tp.uiIconSprite.Length > 0)
                        target.MainIcon = tp.uiIconSprite[p.style % tp.uiIconSprite.Length];
                    return;
                }
                // Vein targets are rebuilt in full by ApplyVein, the same routine ResolveIcons
                // uses.
                if (target.Kind == "vein")
                {
                    PlanetData vp = GameMain.galaxy != null ? GameMain.galaxy.PlanetById(target.PlanetId) : null;
                    if (vp != null) ApplyVein(target, vp, target.TargetId);
                    return;
                }
                if (target.Kind != "building") return;
                PlanetData planet = GameMain.galaxy != null ? GameMain.galaxy.PlanetById(target.PlanetId) : null;
                PlanetFactory factory = planet != null ? planet.factory : null;
                // A building that no longer exists leaves the target unchanged instead of clearing
                // it.
                if (factory == null || !EntityToolUtil.HasEntity(factory, target.TargetId)) return;
                EntityData entity = factory.entityPool[target.TargetId];
                target.Name = EntityToolUtil.ProtoName(entity.protoId);
                target.Subtitle = planet.displayName;
                target.Description = GameLinkCardInfo.Describe(factory, entity);
                GameLinkCardInfo.ResolveIcons(factory, entity, target);
            }
            catch { }
        }

        /// <summary>
        /// Rewrites every field of the target from the vein slot using the same formulas as
        /// AddVein. An invalid or stale slot returns early and leaves the target untouched.
        /// </summary>
        private static void ApplyVein(Target target, PlanetData planet, int veinId)
        {
            PlanetFactory factory = planet != null ? planet.factory : null;
            if (factory == null || factory.veinPool == null || veinId <= 0 || veinId >= factory.veinPool.Length)
                return;
            VeinData vein = factory.veinPool[veinId];
            if (vein.id != veinId) return;
            VeinProto proto = LDB.veins != null ? LDB.veins.Select((int)vein.type) : null;
            Vector3 dir = vein.pos.sqrMagnitude > 1e-6f ? vein.pos.normalized : Vector3.up;
            float lat = Mathf.Asin(Mathf.Clamp(dir.y, -1f, 1f)) * 57.29578f;
            float lon = Mathf.Atan2(dir.x, -dir.z) * 57.29578f;
            target.Kind = "vein";
            target.TargetId = veinId;
            target.PlanetId = planet.id;
            target.Name = proto != null ? proto.name : GameToolFormat.VeinName(vein.type);
            target.Subtitle = "（储量 " + vein.amount.ToString(CultureInfo.InvariantCulture) +
                "，纬度 " + lat.ToString("0.00", CultureInfo.InvariantCulture) + "°，经度 " +
                lon.ToString("0.00", CultureInfo.InvariantCulture) + "°）";
            target.Description = (planet.star != null ? planet.star.displayName : string.Empty) +
                " · " + planet.displayName;
            target.IconLabel = "#" + veinId.ToString(CultureInfo.InvariantCulture);
            target.MainIcon = proto != null ? proto.iconSprite : null;
        }

        /// <summary>
        /// Unlike TryPlanetMemo, an empty or missing memo and any exception all give the
        /// placeholder text instead of null.
        /// </summary>
        private static string PlanetMemo(PlanetData planet)
        {
            try
            {
                PlanetFactory pf = planet.factory;
                if (pf != null && pf.digitalSystem != null && pf.digitalSystem.planetTodo != null)
                {
                    string c = pf.digitalSystem.planetTodo.content;
                    if (!string.IsNullOrEmpty(c)) return c;
                }
            }
            catch { }
            return "暂无备忘录";
        }

        /// <summary>
        /// Refreshes icons only for planets and buildings. For veins, it goes through ApplyVein and
        /// therefore also rewrites the name, subtitle and description.
        /// </summary>
        public static void ResolveIcons(Target target)
        {
            if (target == null) return;
            try
            {
                if (target.Kind == "planet")
                {
                    PlanetData p = GameMain.galaxy != null ? GameMain.galaxy.PlanetById(target.PlanetId) : null;
                    ThemeProto tp = p != null && LDB.themes != null ? LDB.themes.Select(p.theme) : null;
                    if (tp != null && tp.uiIconSprite != null && tp.uiIconSprite.Length > 0)
                        target.MainIcon = tp.uiIconSprite[p.style % tp.uiIconSprite.Length];
                    return;
                }
                if (target.Kind == "vein")
                {
                    PlanetData vp = GameMain.galaxy != null ? GameMain.galaxy.PlanetById(target.PlanetId) : null;
                    if (vp != null) ApplyVein(target, vp, target.TargetId);
                    return;
                }
                if (target.Kind != "building") return;
                // Looks the planet up twice, so a null planet stops at the guard before .factory
                // is read.
                PlanetFactory factory = GameMain.galaxy != null && GameMain.galaxy.PlanetById(target.PlanetId) != null ? GameMain.galaxy.PlanetById(target.PlanetId).factory : null;
                if (factory == null || !EntityToolUtil.HasEntity(factory, target.TargetId)) return;
                EntityData entity = factory.entityPool[target.TargetId];
                GameLinkCardInfo.ResolveIcons(factory, entity, target);
            }
            catch { }
        }

        /// <summary>
        /// Returns 0 when the planet is unknown or the lookup throws. The callers treat 0 as "no
        /// planet".
        /// </summary>
        private static int targetPlanetAstro(Target target)
        {
            try
            {
                PlanetData p = GameMain.galaxy != null ? GameMain.galaxy.PlanetById(target.PlanetId) : null;
                return p != null ? p.astroId : 0;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Points the navigation indicator at the newest target whose planet differs from the one
        /// the player is on. Targets on the current planet are served by warning markers instead.
        /// </summary>
        private static void UpdateNavigation(Player player)
        {
            PlayerNavigation nav = (player != null) ? player.navigation : null;
            if (nav == null) return;
            int current = (player.planetData != null) ? player.planetData.astroId : 0;
            int displayed = 0;
            // The list is scanned from newest to oldest, and the first qualifying planet wins.
            // Example: entries on planets A, B and C with the player on C pick B.
            for (int i = Entries.Count - 1; i >= 0; i--)
            {
                int astro = targetPlanetAstro(Entries[i].Info);
                // Targets on the current planet, and targets whose planet can't be resolved, never
                // drive the indicator.
                if (astro > 0 && astro != current)
                {
                    displayed = astro;
                    break;
                }
            }
            // If no candidate remains, the indicator is released only if this class owns it.
            if (displayed > 0)
            {
                // Ownership is claimed only when this class changes the value. If the indicator
                // already shows the chosen astro id, _navOwned keeps its earlier state.
                if (nav.indicatorAstroId != displayed)
                {
                    nav.indicatorAstroId = displayed;
                    _navAstroId = displayed;
                    _navOwned = true;
                }
            }
            else
                ClearNavigationIfOwned();
        }

        // —— 光带生命周期 ——

        private static bool TryGetTargetPos(PlanetData planet, Target info, out Vector3 pos, out int detailId)
        {
            // Outputs are zeroed first so every false return leaves them defined.
            pos = Vector3.zero;
            detailId = 0;
            PlanetFactory factory = planet != null ? planet.factory : null;
            if (factory == null) return false;
            // Any kind other than "building" is handled as a vein here. Update filters out planet
            // targets before calling this method.
            if (info.Kind == "building")
            {
                if (!EntityToolUtil.HasEntity(factory, info.TargetId)) return false;
                EntityData entity = factory.entityPool[info.TargetId];
                pos = entity.pos;
                detailId = entity.protoId;
                return true;
            }
            // Same slot validation as AddVein, because the vein may have been depleted or removed
            // since it was added.
            if (factory.veinPool == null || info.TargetId <= 0 || info.TargetId >= factory.veinPool.Length)
                return false;
            VeinData vein = factory.veinPool[info.TargetId];
            if (vein.id != info.TargetId) return false;
            pos = vein.pos;
            // 详情 id 取矿脉类型图标的信号 id。
            VeinProto proto = LDB.veins != null ? LDB.veins.Select((int)vein.type) : null;
            // When the vein type has no proto, detailId stays 0.
            detailId = proto != null ? SignalProtoSet.SignalId(ESignalType.Vein, proto.ID) : 0;
            return true;
        }

        // 到达半径 = max(5 m, 机甲速度 × 0.1)，跑动状态下速度 × 1.5；
        // 按行星表面投影后的距离判断。
        private static bool IsReached(Player player, PlanetData planet, Vector3 pos)
        {
            if (player == null || planet == null) return false;
            // Both points are projected onto a sphere of the planet's radius, so height above the
            // ground doesn't affect arrival.
            float r = planet.realRadius;
            Vector3 playerPos = player.position.normalized * r;
            Vector3 targetPos = pos.normalized * r;
            float groundSpeed = player.speed * 0.1f;
            // Example: speed 100 gives 10, and a movement state of 2 or above makes it 15, so the
            // radius is 15 m. Speed 20 gives 2, so the 5 m floor applies.
            if ((int)player.movementState >= 2) groundSpeed *= 1.5f;
            float arriveRadius = Mathf.Max(5f, groundSpeed);
            // Squared distances are compared, which avoids a square root.
            return (playerPos - targetPos).sqrMagnitude < arriveRadius * arriveRadius;
        }

        /// <summary>
        /// Reuses the entry's marker when it is still alive and tagged as ours, and otherwise
        /// creates a new one. Both paths write the same astroId, position and detail.
        /// </summary>
        private static void EnsureWarning(Entry entry, PlanetData planet, Vector3 pos, int detailId)
        {
            WarningSystem warningSystem = (GameMain.data != null) ? GameMain.data.warningSystem : null;
            // Without a warning system, the stored id is dropped so that no stale id is checked
            // later.
            if (warningSystem == null)
            {
                entry.WarningId = 0;
                return;
            }
            // This check guards against a stored id that now belongs to another warning or to a
            // freed slot before the code writes through the ref.
            if (IsOwnedWarningAlive(warningSystem, entry.WarningId))
            {
                ref WarningData existing = ref warningSystem.warningPool[entry.WarningId];
                existing.astroId = planet.id;
                existing.localPos = pos;
                existing.detailId1 = detailId;
                return;
            }
            // The ref points into the pool slot, so the following assignments change the stored
            // warning directly.
            ref WarningData created = ref warningSystem.NewWarningData(TetherWarningFactoryId, TetherWarningObjectId, TetherWarningSignalId);
            created.state = 1;
            created.astroId = planet.id;
            created.localPos = pos;
            created.detailId1 = detailId;
            // The id is saved so later frames update this marker instead of creating duplicates.
            entry.WarningId = created.id;
        }

        private static bool IsOwnedWarningAlive(WarningSystem warningSystem, int id)
        {
            // Ids at or beyond warningCursor are treated as unused slots.
            if (warningSystem == null || id <= 0 || id >= warningSystem.warningCursor) return false;
            WarningData wd = warningSystem.warningPool[id];
            // The pool id, a positive state and all three tag values must all match. A match on id
            // alone could hit a recycled slot.
            return wd.id == id && wd.state > 0 && wd.factoryId == TetherWarningFactoryId && wd.signalId == TetherWarningSignalId && wd.objectId == TetherWarningObjectId;
        }

        private static void RemoveWarning(Entry entry)
        {
            // An id of 0 or less means there is no marker to remove.
            if (entry == null || entry.WarningId <= 0) return;
            try
            {
                WarningSystem warningSystem = (GameMain.data != null) ? GameMain.data.warningSystem : null;
                if (IsOwnedWarningAlive(warningSystem, entry.WarningId))
                {
                    warningSystem.RemoveWarningData(entry.WarningId);
                }
            }
            catch { }
            // The id is cleared even if removal threw or the warning was not ours, so the entry
            // never keeps pointing at it.
            entry.WarningId = 0;
        }

        /// <summary>
        /// Runs one tether step and swallows all exceptions. If the player is missing, the call
        /// returns before touching any entries.
        /// </summary>
        public static void Update()
        {
            try
            {
                Player player = GameMain.mainPlayer;
                if (player == null) return;
                PlanetData mainPlanet = player.planetData;
                // Records whether any entry was dropped in this pass, so Changed is raised once at
                // the end.
                bool removed = false;

                // 右击光带定位图标时清除全部方位指示
                bool hovered = IsWarningLocationHovered();
                // A right-click while the pointer is over the tether marker's location icon clears
                // everything.
                if (mainPlanet != null && UnityEngine.Input.GetMouseButtonDown(1) && hovered)
                {
                    _locationIconHovered = hovered;
                    Clear();
                    return;
                }
                // This path uses the hover state stored by the previous call. It still clears on a
                // right-click when the icon was hovered last time, a local target exists and no
                // tether marker is alive this frame.
                if (mainPlanet != null && UnityEngine.Input.GetMouseButtonDown(1)
                    && _locationIconHovered && HasLocalEntries() && !HasAnyOwnedWarningAlive())
                {
                    _locationIconHovered = hovered;
                    Clear();
                    return;
                }
                // The hover state is stored for the next call's fallback check.
                _locationIconHovered = hovered;
                // The loop runs backwards so that RemoveAt does not skip the following entry.
                for (int i = Entries.Count - 1; i >= 0; i--)
                {
                    Entry e = Entries[i];
                    // Planet targets are left to UpdateNavigation and get no marker.
                    if (e.Info.Kind != "building" && e.Info.Kind != "vein") continue;
                    // Targets on other planets, or on a planet whose factory isn't loaded, lose
                    // their marker but stay in the list.
                    if (mainPlanet == null || mainPlanet.id != e.Info.PlanetId || mainPlanet.factory == null)
                    {
                        RemoveWarning(e);
                        continue;
                    }
                    Vector3 pos; int detailId;
                    // A building or vein that can no longer be found is dropped for good.
                    if (!TryGetTargetPos(mainPlanet, e.Info, out pos, out detailId))
                    {
                        RemoveWarning(e); Entries.RemoveAt(i); removed = true; continue;
                    }
                    // Reaching a target removes it, so each tether is consumed on arrival.
                    if (IsReached(player, mainPlanet, pos))
                    {
                        RemoveWarning(e); Entries.RemoveAt(i); removed = true;
                        continue;
                    }
                    EnsureWarning(e, mainPlanet, pos, detailId);
                }
                // Changed is raised only for removals made in this loop. Clear raises its own
                // Changed.
                if (removed)
                {
                    try { if (Changed != null) Changed(); } catch { }
                }
                // The indicator is updated after the removals so a consumed target no longer
                // counts.
                UpdateNavigation(player);
            }
            catch { }
        }

        private static bool IsWarningLocationHovered()
        {
            try
            {
                UIGame ui = (UIRoot.instance != null) ? UIRoot.instance.uiGame : null;
                UIWarningWindow warningWindow = (ui != null) ? ui.warningWindow : null;
                if (warningWindow == null) return false;
                // Matches on the tether signal id alone, without checking the factory or object
                // tags.
                return warningWindow.hoverSignalId == TetherWarningSignalId;
            }
            catch { return false; }
        }

        /// <summary>
        /// True when at least one building or vein target is on the player's current planet.
        /// Planet-kind targets are ignored.
        /// </summary>
        private static bool HasLocalEntries()
        {
            PlanetData localPlanet = (GameMain.mainPlayer != null) ? GameMain.mainPlayer.planetData : null;
            if (localPlanet == null) return false;
            for (int i = 0; i < Entries.Count; i++)
            {
                Target info = Entries[i].Info;
                if (info.Kind != "building" && info.Kind != "vein") continue;
                if (info.PlanetId == localPlanet.id)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// True if any entry still has a live marker tagged as ours.
        /// </summary>
        private static bool HasAnyOwnedWarningAlive()
        {
            WarningSystem warningSystem = (GameMain.data != null) ? GameMain.data.warningSystem : null;
            if (warningSystem == null) return false;
            for (int i = 0; i < Entries.Count; i++)
            {
                if (IsOwnedWarningAlive(warningSystem, Entries[i].WarningId))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Builds a JSON summary with the newest entry first.
        /// </summary>
        public static JsonValue List()
        {
            JsonValue items = JsonValue.NewArray();
            for (int i = Entries.Count - 1; i >= 0; i--)
            {
                Entry e = Entries[i];
                JsonValue item = JsonValue.NewObject();
                item.Set("kind", e.Info.Kind);
                item.Set("targetId", e.Info.TargetId);
                item.Set("planetId", e.Info.PlanetId);
                item.Set("name", e.Info.Name);
                items.Add(item);
            }
            JsonValue data = JsonValue.NewObject();
            // active is true whenever at least one target of any kind is listed.
            data.Set("active", items.Count > 0);
            data.Set("items", items);
            data.Set("maxTargets", MaxTargets);
            return data;
        }

        // 清理残留光带：自己的方位指示光带，以及统计计划已不存在的 (-5, 518) 光带。
        public static void SanitizeInvalidWarnings()
        {
            try
            {
                GameData gameData = GameMain.data;
                WarningSystem warningSystem = (gameData != null) ? gameData.warningSystem : null;
                CustomCharts charts = (gameData != null && gameData.statistics != null) ? gameData.statistics.charts : null;
                StatPlanPool statPlans = (charts != null) ? charts.statPlans : null;
                // Without a pool there is nothing to scan. Missing statistics only affect the
                // second kind of warning.
                if (warningSystem == null || warningSystem.warningPool == null) return;
                // Slot 0 is skipped, matching the rule elsewhere that ids of 0 or less are unused.
                for (int i = 1; i < warningSystem.warningPool.Length; i++)
                {
                    WarningData wd = warningSystem.warningPool[i];
                    // A slot whose id doesn't match its index is free, so it is skipped.
                    if (wd.id != i) continue;
                    // Every warning with our factory and object tags is removed whatever its
                    // signal or state, including markers that entries still reference. Those
                    // entries get new markers on the next Update through EnsureWarning's liveness
                    // check.
                    if (wd.factoryId == TetherWarningFactoryId && wd.objectId == TetherWarningObjectId)
                    {
                        warningSystem.RemoveWarningData(i);
                    }
                    else if (wd.factoryId == -5 && wd.signalId == 518)
                    {
                        // Such a warning survives only when its objectId indexes a non-null slot
                        // of the stat plan buffer. A missing plan pool removes all of them.
                        if (statPlans == null || statPlans.buffer == null || wd.objectId <= 0 ||
                            wd.objectId >= statPlans.buffer.Length || statPlans.buffer[wd.objectId] == null)
                            warningSystem.RemoveWarningData(i);
                    }
                }
            }
            catch { }
        }
    }

    /// <summary>机甲到目标的方位指示工具。</summary>
    internal sealed class TetherAddTool : WriteToolBase
    {
        /// <summary>
        /// Tool name used to route calls to this handler.
        /// </summary>
        public override string Name { get { return "game_tether_add"; } }

        /// <summary>
        /// Validates the arguments, dispatches on kind and builds the reply from LastAdded. Every
        /// failure is thrown as Fail with a message.
        /// </summary>
        protected override GameToolJobResult Execute(DallaTor.Common.Json.JsonValue args)
        {
            if (!GameRefs.IsInGame || GameMain.mainPlayer == null) throw Fail("当前不在游戏内");
            // kind is trimmed and lower-cased, so " Vein " is accepted as "vein".
            string kind = (args["kind"].AsString("") ?? string.Empty).Trim().ToLowerInvariant();
            if (kind != "planet" && kind != "building" && kind != "vein")
                throw Fail("kind 只能是 planet、building 或 vein");
            // The planet is resolved before the kind branches, so every kind needs a planet
            // argument.
            PlanetData planet = GameToolFormat.ResolvePlanetStrict(args);
            if (planet == null) throw Fail("找不到行星");
            // Planet targets need no factory, so this branch skips the factory check the other
            // kinds make.
            if (kind == "planet")
            {
                string error;
                if (!GameTether.AddPlanet(planet, out error)) throw Fail(error);
                var data = DallaTor.Common.Json.JsonValue.NewObject();
                // LastAdded was just set by the successful add, and the null fallbacks cover the
                // case where it is not available.
                var added = GameTether.LastAdded;
                data.Set("kind", "planet");
                data.Set("planetId", planet.id);
                data.Set("name", added != null ? added.Name : planet.displayName);
                data.Set("subtitle", added != null ? added.Subtitle : string.Empty);
                data.Set("description", added != null ? added.Description : string.Empty);
                data.Set("iconLabel", added != null ? added.IconLabel : string.Empty);
                // Tethers are recorded as actions that cannot be undone.
                WriteActionStack.MarkNonUndoable("建立到行星「" + planet.displayName + "」的方位指示");
                return Ok("已建立机甲到行星「" + planet.displayName + "」的方位指示", data);
            }
            if (kind == "vein")
            {
                // A missing or non-numeric veinId reads as 0 and is rejected.
                int veinId = args["veinId"].AsInt(0);
                if (veinId <= 0) throw Fail("veinId 必须是正整数");
                // Vein lookup reads the factory's vein pool, so an unloaded factory is refused
                // before AddVein runs.
                if (planet.factory == null) throw Fail("该行星的工厂尚未加载");
                string error;
                if (!GameTether.AddVein(planet, veinId, out error)) throw Fail(error);
                var data = DallaTor.Common.Json.JsonValue.NewObject();
                var added = GameTether.LastAdded;
                data.Set("kind", "vein");
                data.Set("planetId", planet.id);
                data.Set("veinId", veinId);
                data.Set("name", added != null ? added.Name : string.Empty);
                data.Set("subtitle", added != null ? added.Subtitle : string.Empty);
                data.Set("description", added != null ? added.Description : string.Empty);
                data.Set("iconLabel", added != null ? added.IconLabel : string.Empty);
                WriteActionStack.MarkNonUndoable("建立到矿脉 #" + veinId.ToString(System.Globalization.CultureInfo.InvariantCulture) + " 的方位指示");
                return Ok("已建立机甲到矿脉 #" + veinId.ToString(System.Globalization.CultureInfo.InvariantCulture) + " 的方位指示", data);
            }
            // Reaching this point means the kind is "building", because the other two kinds have
            // returned.
            if (planet.factory == null) throw Fail("该行星的工厂尚未加载");
            int buildingId = args["buildingId"].AsInt(0);
            // A missing or non-numeric buildingId reads as 0 and is rejected.
            if (buildingId <= 0) throw Fail("buildingId 必须是正整数");
            {
                string error;
                if (!GameTether.AddBuilding(planet.factory, planet, buildingId, out error)) throw Fail(error);
                var data = DallaTor.Common.Json.JsonValue.NewObject();
                var added = GameTether.LastAdded;
                data.Set("kind", "building");
                data.Set("planetId", planet.id);
                data.Set("buildingId", buildingId);
                data.Set("name", added != null ? added.Name : string.Empty);
                data.Set("subtitle", added != null ? added.Subtitle : planet.displayName);
                data.Set("description", added != null ? added.Description : string.Empty);
                data.Set("iconLabel", added != null ? added.IconLabel : "#" + buildingId.ToString(System.Globalization.CultureInfo.InvariantCulture));
                WriteActionStack.MarkNonUndoable("建立到建筑 #" + buildingId.ToString(System.Globalization.CultureInfo.InvariantCulture) + " 的方位指示");
                return Ok("已建立机甲到建筑 #" + buildingId.ToString(System.Globalization.CultureInfo.InvariantCulture) + " 的方位指示", data);
            }
        }
    }

    /// <summary>清除所有方位指示。</summary>
    internal sealed class TetherClearTool : WriteToolBase
    {
        /// <summary>
        /// Tool name for clearing every target.
        /// </summary>
        public override string Name { get { return "game_tether_clear"; } }

        /// <summary>
        /// Clears all kinds of targets, together with their markers and any navigation indicator
        /// this class owns.
        /// </summary>
        protected override GameToolJobResult Execute(DallaTor.Common.Json.JsonValue args)
        {
            if (!GameRefs.IsInGame || GameMain.mainPlayer == null) throw Fail("当前不在游戏内");
            GameTether.Clear();
            WriteActionStack.MarkNonUndoable("清除所有方位指示");
            // Succeeds with an empty message and no data.
            return Ok("", null);
        }
    }

    /// <summary>列出当前所有方位指示。</summary>
    internal sealed class TetherListTool : IGameToolHandler
    {
        /// <summary>
        /// Read-only listing tool. It implements IGameToolHandler directly instead of deriving from
        /// WriteToolBase.
        /// </summary>
        public string Name { get { return "game_tether_list"; } }
        /// <summary>
        /// Timeout for the job, in milliseconds.
        /// </summary>
        public int TimeoutMs { get { return 5000; } }
        public IGameToolJob Start(DallaTor.Common.Json.JsonValue args)
        {
            // The listing runs inside a WriteJob delegate, and the in-game check happens when the
            // job runs, not when it starts.
            return new WriteJob(delegate
            {
                if (!GameRefs.IsInGame || GameMain.mainPlayer == null) throw new System.InvalidOperationException("当前不在游戏内");
                var data = GameTether.List();
                // Adds a readable count line: "当前方位指示 3 个" for three targets, or the empty-state
                // text when there are none.
                data.Set("display", data["items"].Count > 0
                    ? "当前方位指示 " + data["items"].Count + " 个"
                    : "当前没有方位指示");
                return new GameToolJobResult { Data = data };
            });
        }
    }
}
