/*
 * Opens one of eight game windows chosen by a panel key that ignores case and surrounding spaces.
 * When the window was not already open, it also registers an undo action that closes it. Each
 * switch case reads the window's active flag, calls the game's own open method, and captures a
 * closure that closes that same window if it still exists. Unknown keys fail with the list of
 * accepted names.
 */
using System;
using DallaTor.Common.Json;

namespace DallaTor.Game.Tools
{
    /// <summary>打开功能窗口（调用游戏原生 UIGame.OpenXxx），撤销时关闭。</summary>
    internal sealed class OpenPanelTool : WriteToolBase
    {
        public override string Name { get { return "game_open_panel"; } }

        protected override GameToolJobResult Execute(JsonValue args)
        {
            if (!GameRefs.IsInGame)
            {
                throw Fail("当前不在游戏内");
            }
            var game = UIRoot.instance != null ? UIRoot.instance.uiGame : null;
            if (game == null)
            {
                throw Fail("UIGame 尚未就绪");
            }
            // The key is trimmed and lowercased, so " Inventory " selects the inventory case. A
            // missing panel gives an empty key, which falls through to the default failure.
            string panelArg = (args["panel"].AsString("") ?? string.Empty).Trim().ToLowerInvariant();

            bool wasOpen;
            Action close;
            string display;
            switch (panelArg)
            {
                case "inventory":
                    // This is checked before opening; a null window counts as not open.
                    wasOpen = game.inventoryWindow != null && game.inventoryWindow.active;
                    game.OpenPlayerInventory();
                    // The closure reads game.inventoryWindow again when undo runs, so a window
                    // that is gone by then is skipped.
                    close = () => { if (game.inventoryWindow != null) { game.inventoryWindow._Close(); } };
                    display = "背包";
                    break;
                case "tech":
                    wasOpen = game.techTree != null && game.techTree.active;
                    game.OpenTechTree();
                    close = () => { if (game.techTree != null) { game.techTree._Close(); } };
                    display = "科技树";
                    break;
                case "starmap":
                    wasOpen = game.starmap != null && game.starmap.active;
                    game.OpenStarmap();
                    close = () => { if (game.starmap != null) { game.starmap._Close(); } };
                    display = "星图";
                    break;
                case "marker":
                    wasOpen = game.markerWindow != null && game.markerWindow.active;
                    game.OpenMarkerWindow();
                    close = () => { if (game.markerWindow != null) { game.markerWindow._Close(); } };
                    display = "标记";
                    break;
                case "mecha":
                    wasOpen = game.mechaWindow != null && game.mechaWindow.active;
                    game.OpenMechaWindow();
                    close = () => { if (game.mechaWindow != null) { game.mechaWindow._Close(); } };
                    display = "机甲";
                    break;
                case "replicator":
                    wasOpen = game.replicator != null && game.replicator.active;
                    game.OpenReplicatorWindow();
                    close = () => { if (game.replicator != null) { game.replicator._Close(); } };
                    display = "复制器";
                    break;
                case "statistics":
                    wasOpen = game.statWindow != null && game.statWindow.active;
                    game.OpenProductionWindow();
                    close = () => { if (game.statWindow != null) { game.statWindow._Close(); } };
                    display = "统计";
                    break;
                case "blueprint":
                    wasOpen = game.blueprintBrowser != null && game.blueprintBrowser.active;
                    game.OpenBlueprintBrowser();
                    close = () => { if (game.blueprintBrowser != null) { game.blueprintBrowser._Close(); } };
                    display = "蓝图";
                    break;
                default:
                    throw Fail("不支持的面板；可用 inventory/tech/starmap/marker/mecha/replicator/statistics/blueprint");
            }
            // A panel that was already open gets no undo entry, so undo will not close a window
            // the player opened themselves. In that case the earlier undo entry stays in place.
            if (!wasOpen && close != null)
            {
                WriteActionStack.Push("关闭" + display, close);
            }
            return Ok("已打开" + display + "面板");
        }
    }
}
