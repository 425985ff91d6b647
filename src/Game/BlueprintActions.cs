/*
 * Backs the two buttons of a blueprint card: TryInspect shows the file in the game's blueprint
 * browser, and TryPaste puts the player controller into blueprint paste mode. Both first check
 * that a game session is active. Both then call TryLoad, which runs ResolvePath and reads the file
 * into BlueprintData. Neither throws; each reports a localized message through its error out
 * parameter. ResolvePath keeps the card's relative path and bare file name inside
 * GameConfig.blueprintFolder through SafeCombineRoot and SafeFileName, and falls back to the
 * card's own Path only when those fail.
 */
using System;
using DallaTor.Common.Protocol;
using DallaTor.I18n;

namespace DallaTor.Game
{
    /// <summary>
    /// 蓝图卡片的两个动作：查看（打开蓝图浏览器）与使用（进入蓝图粘贴模式）。
    /// </summary>
    internal static class BlueprintActions
    {
        /// <summary>
        /// AI 给出的路径优先当作「相对蓝图库根目录」的提示解析。
        /// 两段式解析：先拿 <see cref="BlueprintCardInfo.RelPath"/> 在库根里拼（拒绝绝对路径与 `..`），
        /// 落空再用 <see cref="BlueprintCardInfo.FileName"/>（去掉目录）拼；库根里找不到时，
        /// 若原 <c>Path</c> 指向的文件存在则用它，否则保留拼出来的路径 ——
        /// 让调用方拿一个明确的「文件不存在」错误。
        /// </summary>
        public static string ResolvePath(BlueprintCardInfo card)
        {
            // A null card resolves to null, which TryLoad then reports as the no_file error with
            // "?" as the name.
            if (card == null) return null;

            if (!string.IsNullOrEmpty(card.RelPath))
            {
                // An accepted RelPath wins even when no file exists there; FileName is tried only
                // when SafeCombineRoot rejects the path. For example, "../a" falls through to
                // FileName, while "sub/a" returns the root-based path without an existence check.
                string combined = SafeCombineRoot(card.RelPath);
                if (!string.IsNullOrEmpty(combined)) return combined;
            }

            string fileOnly = SafeFileName(card.FileName);
            // Without a usable FileName, the last segment of Path is tried, so a Path of "D:/x/a"
            // becomes a lookup of "a" inside the library root.
            if (string.IsNullOrEmpty(fileOnly) && !string.IsNullOrEmpty(card.Path))
                fileOnly = SafeFileName(System.IO.Path.GetFileName(card.Path));

            if (!string.IsNullOrEmpty(fileOnly))
            {
                string byName = System.IO.Path.Combine(GameConfig.blueprintFolder, fileOnly);
                if (System.IO.File.Exists(byName)) return byName;
                // 库根里没有，但原 Path 真实存在 —— 直接给。
                if (!string.IsNullOrEmpty(card.Path) && System.IO.File.Exists(card.Path)) return card.Path;
                return byName; // 交给调用方做明确的「文件不存在」
            }
            // Reached only when no bare name can be taken from FileName or Path; Path is then
            // returned as given, without an existence check.
            if (!string.IsNullOrEmpty(card.Path)) return card.Path;
            return null;
        }

        /// <summary>
        /// Requires an active game and a loadable file. It opens the browser through UIGame if it
        /// is closed, points it at the card's folder and swaps the inspector's content; any missing
        /// UI piece ends in open_failed.
        /// </summary>
        public static bool TryInspect(BlueprintCardInfo card, out string error)
        {
            error = null;
            if (!GameRefs.IsInGame)
            {
                error = Strings.Get("blueprint.card.not_in_game");
                return false;
            }
            BlueprintData data;
            if (!TryLoad(card, out data, out error)) return false;
            // Resolved again so that the inspector and the browser directory receive the same path
            // that was just loaded.
            string path = ResolvePath(card);

            UIRoot uiRoot = GameRefs.UiRoot;
            UIGame uiGame = uiRoot != null ? uiRoot.uiGame : null;
            UIBlueprintBrowser browser = uiGame != null ? uiGame.blueprintBrowser : null;
            if (browser == null)
            {
                error = Strings.Get("blueprint.card.open_failed");
                return false;
            }
            // 浏览器没开就让游戏自己开；仍未打开则报错，不硬塞。
            if (!browser.active)
            {
                uiGame.OpenBlueprintBrowser();
            }
            // Checked a second time because the browser can still be inactive after
            // OpenBlueprintBrowser returns.
            if (!browser.active)
            {
                error = Strings.Get("blueprint.card.open_failed");
                return false;
            }
            // 把浏览器的「当前目录」钉在本卡所属的目录；取不到目录时退回蓝图库根目录。
            string parent = System.IO.Path.GetDirectoryName(path);
            browser.SetCurrentDirectory(string.IsNullOrEmpty(parent) ? GameConfig.blueprintFolder : parent);

            if (browser.inspector == null)
            {
                error = Strings.Get("blueprint.card.open_failed");
                return false;
            }
            if (browser.boolInspector != null) browser.boolInspector._Close();
            // The close, set, open order lets an inspector that is already showing another
            // blueprint be reopened with this one; the other inspector panel is closed first.
            browser.inspector._Close();
            browser.inspector.SetBlueprint(data, path);
            browser.inspector._Open();
            return true;
        }

        /// <summary>
        /// Enters paste mode only when history exists, blueprintLimit is non-zero, VFInput reports
        /// that blueprint mode can be entered and a player controller exists. Success is judged by
        /// reading back actionBuild.blueprintMode afterwards, not by the call itself.
        /// </summary>
        public static bool TryPaste(BlueprintCardInfo card, out string error)
        {
            error = null;
            if (!GameRefs.IsInGame)
            {
                error = Strings.Get("blueprint.card.not_in_game");
                return false;
            }
            if (GameMain.history == null || GameMain.history.blueprintLimit == 0 || !VFInput.readyToEnterBlueprintMode)
            {
                error = Strings.Get("blueprint.card.paste_unavailable");
                return false;
            }
            Player player = GameMain.mainPlayer;
            PlayerController controller = player != null ? player.controller : null;
            if (controller == null)
            {
                error = Strings.Get("blueprint.card.paste_unavailable");
                return false;
            }
            BlueprintData data;
            if (!TryLoad(card, out data, out error)) return false;
            string path = ResolvePath(card);

            // 行星地图视角下：先按星球模式同步相机的蓝图模式，再立即关闭地图。
            bool globeView = UIGame.viewMode == EViewMode.Globe;
            // In the globe map view, the camera's blueprint mode is synced to planet mode and the
            // map is closed at once before paste mode opens; the last argument of
            // OpenBlueprintPasteMode is then false.
            if (globeView)
            {
                GameCamera camera = GameCamera.instance;
                if (camera != null) camera.SyncBlueprintModeByPlanetMode();
                UIRoot uiRoot = GameRefs.UiRoot;
                UIGame uiGame = uiRoot != null ? uiRoot.uiGame : null;
                if (uiGame != null && uiGame.globemap != null) uiGame.globemap.CloseImmediate();
            }

            controller.OpenBlueprintPasteMode(data, path, !globeView);
            PlayerAction_Build build = controller.actionBuild;
            if (build == null || build.blueprintMode != EBlueprintMode.Paste)
            {
                error = Strings.Get("blueprint.card.paste_failed");
                return false;
            }
            return true;
        }

        /// <summary>
        /// A missing path or missing file yields no_file, naming the path, else the card's
        /// FileName, else "?". Any read failure or empty data yields bad_file, and only exceptions
        /// other than DirectoryNotFoundException are logged.
        /// </summary>
        private static bool TryLoad(BlueprintCardInfo card, out BlueprintData blueprint, out string error)
        {
            blueprint = null;
            error = null;
            string path = ResolvePath(card);
            if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path))
            {
                error = Strings.Get("blueprint.card.no_file", path ?? (card != null ? card.FileName : null) ?? "?");
                return false;
            }
            try
            {
                blueprint = BlueprintData.CreateFromFile(path);
            }
            catch (System.IO.DirectoryNotFoundException)
            {
                blueprint = null;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[蓝图卡] 读取 " + path + " 失败：" + e.Message);
                blueprint = null;
            }
            if (BlueprintData.IsNullOrEmpty(blueprint))
            {
                error = Strings.Get("blueprint.card.bad_file");
                return false;
            }
            return true;
        }

        /// <summary>
        /// 相对路径的拼接把关：拒绝绝对路径与 `..`，拼接后再确认落在库根之下。
        /// 直接返回 null 比抛异常便宜：调用方会接着回退 <c>FileName</c>。
        /// </summary>
        private static string SafeCombineRoot(string relPath)
        {
            if (string.IsNullOrEmpty(relPath)) return null;
            string normalized = relPath.Replace('\\', '/');
            // Rejects a leading slash, any colon (for example a drive letter) and NUL. Backslashes
            // were already mapped to '/', so "\\server\x" is caught by the slash test.
            if (normalized.StartsWith("/") || normalized.Contains(":") || normalized.Contains("\0")) return null;
            foreach (string seg in normalized.Split('/'))
                if (seg == ".." || seg == ".") return null;
            string root = System.IO.Path.GetFullPath(GameConfig.blueprintFolder);
            // Slashes are turned back into the platform separator, and GetFullPath normalizes the
            // result before the containment test.
            string full = System.IO.Path.GetFullPath(System.IO.Path.Combine(root, normalized.Replace('/', System.IO.Path.DirectorySeparatorChar)));
            // The trailing separator stops a sibling folder from matching, for example root
            // "C:\BP" against "C:\BP2\a"; the comparison that follows ignores case.
            string rootPrefix = root.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()) ? root : root + System.IO.Path.DirectorySeparatorChar;
            if (!full.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase)) return null;
            return full;
        }

        /// <summary>
        /// 取 FileName 的裸名（剥去目录），防止借目录部分穿越出库根。
        /// </summary>
        private static string SafeFileName(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return null;
            string name = System.IO.Path.GetFileName(raw);
            // GetFileName strips every directory part, so "x/y/a" gives "a". A raw value ending in
            // a separator gives an empty name and therefore null.
            if (string.IsNullOrEmpty(name) || name == "." || name == "..") return null;
            return name;
        }
    }
}
