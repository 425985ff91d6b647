/*
 * Builds and maintains the cards shown inside the chat window: blueprint cards, game-object link
 * cards, and the reordering of a compaction turn within the turn, line and item lists. Incoming
 * data from AppendBlueprintCard, AppendLinkCard or the tether callbacks follows one of two paths.
 * When _content exists and a reply template is set, the card is cloned into the current reply's
 * card area and also recorded on that reply's Line. Otherwise it is only recorded in _lines.
 * _lines, _items, _turns, _itemSeq and the _dirty flag are shared with the rest of the partial
 * class, and every path that changes _lines sets _dirty afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using DallaTor.Common.Protocol;
using DallaTor.Game.Tools;
using DallaTor.I18n;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace DallaTor.UI
{
    internal sealed partial class ChatWindow
    {
        /// <summary>把压缩那一轮（及其后的内容）移到目标轮之前。</summary>
        private void MoveCompactionBeforeTurn(int compactionTurnId, int targetTurnId)
        {
            // Both turns are looked up by Id, and the move happens only when both exist and the
            // compaction turn currently sits after the target; otherwise _turns is left untouched.
            int compTurnIdx = _turns.FindIndex(t => t.Id == compactionTurnId);
            int targetTurnIdx = _turns.FindIndex(t => t.Id == targetTurnId);
            if (compTurnIdx >= 0 && targetTurnIdx >= 0 && compTurnIdx > targetTurnIdx)
            {
                // Example: turns with Ids [1,2,3], compaction 3 and target 2 give [1,3,2]. The
                // target index is looked up again after the removal so the insert lands directly
                // before the target.
                TurnEntry compTurn = _turns[compTurnIdx];
                _turns.RemoveAt(compTurnIdx);
                targetTurnIdx = _turns.FindIndex(t => t.Id == targetTurnId);
                _turns.Insert(targetTurnIdx, compTurn);
            }

            // Lines use the first line of each turn, and the whole tail from the compaction turn's
            // first line to the end moves together. Example: TurnIds [1,2,2,3,3,4], compaction 3
            // and target 2 give [1,3,3,4,2,2].
            int compLineIdx = _lines.FindIndex(l => l.TurnId == compactionTurnId);
            int targetLineIdx = _lines.FindIndex(l => l.TurnId == targetTurnId);
            if (compLineIdx >= 0 && targetLineIdx >= 0 && compLineIdx > targetLineIdx)
            {
                List<Line> block = _lines.GetRange(compLineIdx, _lines.Count - compLineIdx);
                _lines.RemoveRange(compLineIdx, block.Count);
                targetLineIdx = _lines.FindIndex(l => l.TurnId == targetTurnId);
                _lines.InsertRange(targetLineIdx, block);
            }

            // When _content is null there are no item GameObjects, so only the data lists are
            // reordered.
            if (_content == null)
            {
                return;
            }

            int compItemIdx = _items.FindIndex(i => i.TurnId == compactionTurnId);
            int targetItemIdx = _items.FindIndex(i => i.TurnId == targetTurnId);
            if (compItemIdx >= 0 && targetItemIdx >= 0 && compItemIdx > targetItemIdx)
            {
                List<Item> block = _items.GetRange(compItemIdx, _items.Count - compItemIdx);
                _items.RemoveRange(compItemIdx, block.Count);
                targetItemIdx = _items.FindIndex(i => i.TurnId == targetTurnId);
                _items.InsertRange(targetItemIdx, block);
                // Each moved item's GameObject gets the sibling index equal to its new position in
                // _items, so the hierarchy order follows the reordered list.
                for (int i = 0; i < block.Count; i++)
                {
                    GameObject go = block[i].Go;
                    if (go != null)
                    {
                        go.transform.SetSiblingIndex(targetItemIdx + i);
                    }
                }
            }
        }
        /// <summary>把一段完整文本直接显示为一条助手消息。</summary>
        public void AppendDebugResult(string text)
        {
            // Null or empty text adds nothing and leaves _awaitingResponse unchanged.
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            // The text is escaped before display, and the flag cleared after it marks the response
            // as no longer pending.
            AddMessage(LineKind.Assistant, Escape(text), null, true);
            _awaitingResponse = false;
        }

        /// <summary>收到蓝图卡片消息：作为独立卡片追加在当前回复卡片的「蓝图区」。</summary>
        public void AppendBlueprintCard(BlueprintCardInfo card)
        {
            if (card == null)
            {
                return;
            }
            // A missing creation date is filled in with the local date as yyyy-MM-dd, which
            // changes the caller's card object.
            if (string.IsNullOrEmpty(card.CreatedAt))
            {
                card.CreatedAt = DateTime.Now.ToString("yyyy-MM-dd");
            }

            // With no _content, the card is kept only as a Blueprint line in the history so it
            // survives until the view is built.
            if (_content == null)
            {
                _lines.Add(new Line { Kind = LineKind.Blueprint, Text = card.DisplayTitle, TurnId = _currentTurnId, Cards = new List<BlueprintCardInfo> { card } });
                TrimHistory();
                _dirty = true;
                return;
            }

            // Preferred path: attach the card to the reply item chosen by FindReplyItemForCard.
            // Any failure here falls through to the standalone card below.
            if (_replyTemplate != null)
            {
                int replyItemIndex = FindReplyItemForCard();
                if (replyItemIndex >= 0 && replyItemIndex < _items.Count && _items[replyItemIndex].Reply != null)
                {
                    Item item = _items[replyItemIndex];
                    ChatWindow.CardView added = AddCard(item.Reply, card);
                    if (added != null)
                    {
                        // The reply stops being the streaming target (_streamItem = -1) only when
                        // nothing is buffered in _stream, no response is awaited and no thinking
                        // block is open.
                        if (_streamItem == replyItemIndex && _stream.Length == 0 && !_awaitingResponse && _thinking == null)
                        {
                            _streamItem = -1;
                        }
                        // The reply's Line is found through its GameObject. The modified Line is
                        // written back so the new Cards list is stored even if Line is a value
                        // type.
                        int wrapLine = FindLineIndex(item.Go);
                        if (wrapLine >= 0)
                        {
                            Line wrap = _lines[wrapLine];
                            if (wrap.Cards == null)
                            {
                                wrap.Cards = new List<BlueprintCardInfo>();
                            }
                            wrap.Cards.Add(card);
                            _lines[wrapLine] = wrap;
                        }
                        else
                        {
                            // When the reply has no Line yet, an empty-text Assistant line bound
                            // to the reply's GameObject is added to hold the card.
                            _lines.Add(new Line
                            {
                                Kind = LineKind.Assistant,
                                Text = string.Empty,
                                TurnId = _currentTurnId,
                                Go = item.Go,
                                Cards = new List<BlueprintCardInfo> { card },
                                Time = GameClock()
                            });
                        }
                        TrimHistory();
                        _dirty = true;
                        ScrollToBottomAfterContentChange();
                        return;
                    }
                }
            }

            // Standalone fallback: reached when there is no reply template, no usable reply item,
            // or AddCard returned null. A template failure leaves _lines unchanged.
            GameObject cardGo = CreateBlueprintCard(card);
            if (cardGo == null)
            {
                return;
            }
            _lines.Add(new Line { Kind = LineKind.Blueprint, Text = card.DisplayTitle, TurnId = _currentTurnId, Go = cardGo, Cards = new List<BlueprintCardInfo> { card } });
            TrimHistory();
            _dirty = true;
            ScrollToBottomAfterContentChange();
        }

        /// <summary>
        /// Clones the reply's CardTemplate into its BlueprintCards container. Returns null and adds
        /// nothing when any required piece is null.
        /// </summary>
        private CardView AddCard(ReplyView reply, BlueprintCardInfo card)
        {
            if (reply == null || reply.CardTemplate == null || reply.BlueprintCards == null || card == null)
            {
                return null;
            }
            GameObject cardGo = UnityEngine.Object.Instantiate(reply.CardTemplate.gameObject, reply.BlueprintCards, false);
            // _itemSeq is pre-incremented, so with _itemSeq at 7 the clone is named
            // "blueprint-card-8".
            cardGo.name = "blueprint-card-" + (++_itemSeq);
            cardGo.SetActive(true);
            var view = BindCardView(cardGo);
            if (view == null)
            {
                UnityEngine.Object.Destroy(cardGo);
                return null;
            }
            // The card container is activated on each add, so it can start hidden and appear with
            // the first card.
            reply.BlueprintCards.gameObject.SetActive(true);
            // Card is assigned before ApplyCard, and the button listeners from BindCardView read
            // view.Card when they are clicked, not when they are bound.
            view.Card = card;
            ApplyCard(view, card);
            reply.CardViews.Add(view);
            return view;
        }

        /// <summary>
        /// Adds each non-null card in order. A card that AddCard rejects is skipped silently.
        /// </summary>
        private void AddCards(ReplyView reply, List<BlueprintCardInfo> cards)
        {
            if (reply == null || cards == null)
            {
                return;
            }
            for (int i = 0; i < cards.Count; i++)
            {
                if (cards[i] != null)
                {
                    AddCard(reply, cards[i]);
                }
            }
        }

        /// <summary>把游戏链接放进回复卡片的蓝图区；星球链接用星球卡模板，其余用建筑卡模板。</summary>
        private CardView AddLinkCard(ReplyView reply, GameTether.Target target)
        {
            if (reply == null || reply.BlueprintCards == null || target == null)
            {
                return null;
            }
            // Kind "planet" selects the star template and any other kind selects the building
            // template. A missing template falls back to the blueprint CardTemplate with a
            // warning, and if that is also missing nothing is created.
            RectTransform template = target.Kind == "planet" ? reply.StarCardTemplate : reply.BuildingCardTemplate;
            if (template == null)
            {
                template = reply.CardTemplate;
                Plugin.Log.LogWarning("[link] 缺少建筑/星球卡模板，回退蓝图卡模板");
                if (template == null)
                {
                    return null;
                }
            }
            // Duplicates are rejected by target Key before anything is instantiated, so each game
            // object appears at most once per reply.
            if (HasLinkCard(reply, target))
            {
                return null;
            }
            GameObject cardGo = UnityEngine.Object.Instantiate(template.gameObject, reply.BlueprintCards, false);
            cardGo.name = "link-card-" + (++_itemSeq);
            cardGo.SetActive(true);
            var view = BindCardView(cardGo);
            if (view == null)
            {
                UnityEngine.Object.Destroy(cardGo);
                return null;
            }
            // LinkTarget must be set before ApplyLinkCard, which reads it and replaces the card
            // and use button listeners wired by BindCardView.
            view.LinkTarget = target;
            reply.BlueprintCards.gameObject.SetActive(true);
            ApplyLinkCard(view);
            reply.CardViews.Add(view);
            // The view goes into both lists: CardViews holds every card of the reply, and
            // LinkCards is the list scanned for duplicates and refreshes.
            reply.LinkCards.Add(view);
            return view;
        }

        /// <summary>把一条回复消息里的全部链接依次放进回复卡片的蓝图区。</summary>
        private void AddLinkCards(ReplyView reply, List<GameTether.Target> targets)
        {
            if (reply == null || targets == null)
            {
                return;
            }
            for (int i = 0; i < targets.Count; i++)
            {
                if (targets[i] != null)
                {
                    AddLinkCard(reply, targets[i]);
                }
            }
        }

        /// <summary>判断当前回复卡片的蓝图区里是否已经放着这个游戏对象。</summary>
        private static bool HasLinkCard(ReplyView reply, GameTether.Target target)
        {
            if (reply == null || target == null)
            {
                return false;
            }
            // Linear scan comparing Key with ==. Null entries or entries without a target never
            // match.
            for (int i = 0; i < reply.LinkCards.Count; i++)
            {
                CardView card = reply.LinkCards[i];
                if (card != null && card.LinkTarget != null && card.LinkTarget.Key == target.Key)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>判断日志文本消息里是否已经记录了这个游戏对象（用于避免同一链接重复追加）。</summary>
        private static bool LineHasLinkTarget(Line line, GameTether.Target target)
        {
            // A line that has never recorded links (LinkTargets null) reports false.
            if (line.LinkTargets == null || target == null)
            {
                return false;
            }
            for (int i = 0; i < line.LinkTargets.Count; i++)
            {
                GameTether.Target item = line.LinkTargets[i];
                if (item != null && item.Key == target.Key)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>用游戏对象填充链接卡片的缩略图、名称、描述与按钮。</summary>
        private void ApplyLinkCard(CardView view)
        {
            if (view == null || view.LinkTarget == null)
            {
                return;
            }
            GameTether.Target target = view.LinkTarget;
            if (view.Name != null)
            {
                view.Name.text = target.Name;
            }
            if (view.Description != null)
            {
                view.Description.text = target.Description;
            }
            if (view.Meta != null)
            {
                view.Meta.text = target.Subtitle;
            }
            if (view.ThumbLabel != null)
            {
                view.ThumbLabel.text = target.IconLabel;
            }
            // Exactly one of the icon root and the fallback node is shown, depending on whether
            // MainIcon resolved.
            if (view.ThumbIconRoot != null)
            {
                view.ThumbIconRoot.SetActive(target.MainIcon != null);
                if (view.ThumbIcon != null)
                {
                    view.ThumbIcon.sprite = target.MainIcon;
                }
            }
            if (view.ThumbFallback != null)
            {
                view.ThumbFallback.SetActive(target.MainIcon == null);
            }
            // The recipe overlay is shown only when a recipe icon exists.
            if (view.ThumbRecipeRoot != null)
            {
                view.ThumbRecipeRoot.SetActive(target.RecipeIcon != null);
                if (view.ThumbRecipe != null)
                {
                    view.ThumbRecipe.sprite = target.RecipeIcon;
                }
            }
            // The button text shows whether the target is currently in the GameTether list, so it
            // must be refreshed whenever that list changes.
            if (view.UseLabel != null)
            {
                view.UseLabel.text = GameTether.Contains(target)
                    ? Strings.Get("link.card.located")
                    : Strings.Get("link.card.locate");
            }
            if (view.CardButton != null)
            {
                // Listeners are cleared before adding, so repeated calls from RefreshLinkCardInfos
                // do not stack handlers. Clearing also drops the Inspect and Paste handlers bound
                // for blueprint cards.
                view.CardButton.onClick.RemoveAllListeners();
                view.CardButton.onClick.AddListener(() => FocusLinkCard(view));
            }
            if (view.UseButton != null)
            {
                view.UseButton.onClick.RemoveAllListeners();
                view.UseButton.onClick.AddListener(() => ToggleLinkCard(view));
            }
        }

        /// <summary>根据字段清单刷新链接卡片上按钮文字的状态。</summary>
        private void RefreshLinkCards()
        {
            // Only the use-button label is updated here. Names, descriptions and icons are left as
            // they are, unlike in RefreshLinkCardInfos.
            for (int ii = 0; ii < _items.Count; ii++)
            {
                ReplyView reply = _items[ii].Reply;
                if (reply == null)
                {
                    continue;
                }
                for (int ci = 0; ci < reply.LinkCards.Count; ci++)
                {
                    CardView view = reply.LinkCards[ci];
                    if (view == null || view.LinkTarget == null || view.UseLabel == null)
                    {
                        continue;
                    }
                    view.UseLabel.text = GameTether.Contains(view.LinkTarget)
                        ? Strings.Get("link.card.located")
                        : Strings.Get("link.card.locate");
                }
            }
        }

        /// <summary>收到游戏链接时：追加到当前轮的文本日志与等待回复的回复卡片蓝图区。</summary>
        public void AppendLinkCard(LinkCardInfo info)
        {
            if (info == null)
            {
                return;
            }
            // TargetId depends on Kind: "building" takes BuildingId, "vein" takes VeinId, and any
            // other kind, such as "planet", takes PlanetId. PlanetId is always copied as well.
            GameTether.Target target = new GameTether.Target
            {
                Kind = info.Kind,
                TargetId = info.Kind == "building" ? info.BuildingId :
                           (info.Kind == "vein" ? info.VeinId : info.PlanetId),
                PlanetId = info.PlanetId,
                Name = info.Name,
                Subtitle = info.Subtitle,
                Description = info.Description,
                IconLabel = info.IconLabel,
            };
            // Icons are resolved before the target is appended, so the first ApplyLinkCard already
            // has sprites to show.
            GameTether.ResolveIcons(target);
            AppendLinkTarget(target);
        }

        /// <summary>字段清单新增游戏对象时的回调。</summary>
        private void OnTetherAdded(GameTether.Target target)
        {
            if (target == null)
            {
                return;
            }
            AppendLinkTarget(target);
        }

        /// <summary>把一个游戏对象追加到当前轮的文本消息与等待回复的回复卡片蓝图区（同一游戏对象只收集一次）。</summary>
        private void AppendLinkTarget(GameTether.Target target)
        {
            if (target == null)
            {
                return;
            }
            // Without _content or a reply template, the target is stored only in the log. The
            // search runs backwards to the latest Assistant line of the current turn.
            if (_content == null || _replyTemplate == null)
            {
                for (int i = _lines.Count - 1; i >= 0; i--)
                {
                    Line line = _lines[i];
                    if (line.Kind == LineKind.Assistant && line.TurnId == _currentTurnId)
                    {
                        // A target already on that line is not added again, and nothing is marked
                        // dirty.
                        if (LineHasLinkTarget(line, target))
                        {
                            return;
                        }
                        if (line.LinkTargets == null)
                        {
                            line.LinkTargets = new List<GameTether.Target>();
                        }
                        line.LinkTargets.Add(target);
                        _lines[i] = line;
                        _dirty = true;
                        return;
                    }
                }
                // When the current turn has no Assistant line yet, a new empty-text line is
                // created to carry the target.
                _lines.Add(new Line
                {
                    Kind = LineKind.Assistant,
                    Text = string.Empty,
                    TurnId = _currentTurnId,
                    LinkTargets = new List<GameTether.Target> { target },
                    Time = GameClock()
                });
                TrimHistory();
                _dirty = true;
                return;
            }
            // With a view, a reply item is required. If FindReplyItemForCard finds none, the
            // target is dropped without being logged.
            int replyItemIndex = FindReplyItemForCard();
            if (replyItemIndex < 0 || replyItemIndex >= _items.Count || _items[replyItemIndex].Reply == null)
            {
                return;
            }
            Item item = _items[replyItemIndex];
            // An existing card for the same Key is not duplicated, but the labels are refreshed
            // because the target's tether state may have changed.
            if (HasLinkCard(item.Reply, target))
            {
                RefreshLinkCards();
                return;
            }
            if (AddLinkCard(item.Reply, target) == null)
            {
                return;
            }
            int lineIndex = FindLineIndex(item.Go);
            if (lineIndex >= 0)
            {
                Line wrap = _lines[lineIndex];
                // If the line already records the target, the method returns after the card has
                // been added, skipping TrimHistory, _dirty and the scroll.
                if (LineHasLinkTarget(wrap, target))
                {
                    return;
                }
                if (wrap.LinkTargets == null)
                {
                    wrap.LinkTargets = new List<GameTether.Target>();
                }
                wrap.LinkTargets.Add(target);
                _lines[lineIndex] = wrap;
            }
            else
            {
                _lines.Add(new Line
                {
                    Kind = LineKind.Assistant,
                    Text = string.Empty,
                    TurnId = _currentTurnId,
                    Go = item.Go,
                    LinkTargets = new List<GameTether.Target> { target },
                    Time = GameClock()
                });
            }
            TrimHistory();
            _dirty = true;
            ScrollToBottomAfterContentChange();
        }

        /// <summary>刷新所有回复卡片里链接卡片的实时字段。</summary>
        private void RefreshLinkCardInfos()
        {
            // Every link card's target is reloaded from the game and reapplied. _dirty is set only
            // if at least one card was refreshed, so an empty window stays clean.
            bool refreshed = false;
            for (int ii = 0; ii < _items.Count; ii++)
            {
                ReplyView reply = _items[ii].Reply;
                if (reply == null || reply.LinkCards == null)
                {
                    continue;
                }
                for (int ci = 0; ci < reply.LinkCards.Count; ci++)
                {
                    CardView view = reply.LinkCards[ci];
                    if (view != null && view.LinkTarget != null)
                    {
                        GameTether.RefreshInfo(view.LinkTarget);
                        ApplyLinkCard(view);
                        refreshed = true;
                    }
                }
            }
            if (refreshed)
            {
                _dirty = true;
            }
        }

        /// <summary>字段清单变化回调：刷新回复卡片里的字段状态（卡片本身保留）。</summary>
        private void OnTetherChanged()
        {
            RefreshLinkCards();
        }

        /// <summary>点中链接卡片：把对应的建筑/星球聚焦到游戏画面。</summary>
        private void FocusLinkCard(CardView view)
        {
            if (view == null || view.LinkTarget == null)
            {
                return;
            }
            // Focus reports failure with false, which becomes a warning status. Success shows
            // nothing.
            if (!GameLinkFocus.Focus(view.LinkTarget))
            {
                SetStatus(Strings.Get("link.focus.failed"), WarnColor);
            }
        }

        /// <summary>按钮点击切换框选：已有则移除（Remove），没有则重新追加（ReAdd）。</summary>
        private void ToggleLinkCard(CardView view)
        {
            if (view == null || view.LinkTarget == null)
            {
                return;
            }
            // Toggles membership in GameTether. The button text is not changed here; it updates
            // when the labels are next refreshed.
            if (GameTether.Contains(view.LinkTarget))
            {
                GameTether.Remove(view.LinkTarget);
            }
            else
            {
                GameTether.ReAdd(view.LinkTarget);
            }
        }

        /// <summary>把一个卡片预制物绑定为卡片视图（查找缩略图/名称/描述等节点并绑定按钮监听）。</summary>
        private ChatWindow.CardView BindCardView(GameObject go)
        {
            if (go == null)
            {
                return null;
            }
            // Child nodes are looked up by fixed relative paths. Any missing node leaves its field
            // null, and every consumer null-checks before use.
            Transform t = go.transform;
            var view = new ChatWindow.CardView { Go = go };
            Transform thumb = t.Find("thumb");
            if (thumb != null)
            {
                Transform iconNode = thumb.Find("icon");
                view.ThumbIconRoot = iconNode != null ? iconNode.gameObject : null;
                view.ThumbIcon = iconNode != null ? iconNode.GetComponent<UnityEngine.UI.Image>() : null;
                Transform fallbackNode = thumb.Find("fallback");
                view.ThumbFallback = fallbackNode != null ? fallbackNode.gameObject : null;
                Transform recipeNode = thumb.Find("recipe");
                view.ThumbRecipeRoot = recipeNode != null ? recipeNode.gameObject : null;
                view.ThumbRecipe = recipeNode != null ? recipeNode.GetComponent<UnityEngine.UI.Image>() : null;
                view.ThumbLabel = FindChildText(thumb, "label");
            }
            view.Name = FindChildText(t, "content/name");
            view.Description = FindChildText(t, "content/desc-mask/description");
            view.Meta = FindChildText(t, "content/meta");
            view.CardButton = go.GetComponent<UnityEngine.UI.Button>();
            if (view.CardButton != null)
            {
                view.CardButton.onClick.RemoveAllListeners();
                // Clicking the card and the view button both request Inspect. The lambdas capture
                // view, so they send whatever Card holds at click time.
                view.CardButton.onClick.AddListener(() => RequestCardAction(view.Card, BlueprintCardAction.Inspect));
            }
            // Use and view buttons are found at content/use or content/view first, then under
            // content/actions, so both prefab layouts bind.
            Transform useNode = t.Find("content/use");
            if (useNode == null)
            {
                useNode = t.Find("content/actions/use");
            }
            if (useNode != null)
            {
                view.UseButton = useNode.GetComponent<UnityEngine.UI.Button>();
                view.UseLabel = FindChildText(useNode, "label");
            }
            Transform viewNode = t.Find("content/view");
            if (viewNode == null)
            {
                viewNode = t.Find("content/actions/view");
            }
            if (viewNode != null)
            {
                view.ViewButton = viewNode.GetComponent<UnityEngine.UI.Button>();
                view.ViewLabel = FindChildText(viewNode, "label");
            }
            if (view.ViewLabel != null)
            {
                view.ViewLabel.text = Strings.Get("blueprint.card.view");
            }
            if (view.ViewButton != null)
            {
                view.ViewButton.onClick.RemoveAllListeners();
                view.ViewButton.onClick.AddListener(() => RequestCardAction(view.Card, BlueprintCardAction.Inspect));
            }
            if (view.UseButton != null)
            {
                view.UseButton.onClick.RemoveAllListeners();
                // The use button requests Paste. AddLinkCard later replaces this listener on link
                // cards.
                view.UseButton.onClick.AddListener(() => RequestCardAction(view.Card, BlueprintCardAction.Paste));
            }
            return view;
        }
        /// <summary>按蓝图卡片预制物克隆一份卡片，绑定到卡片并监听按钮。返回克隆出的根 GameObject。</summary>
        private GameObject CreateBlueprintCard(BlueprintCardInfo card)
        {
            if (_content == null || card == null)
            {
                return null;
            }
            // The template is searched under the reply template first at
            // blueprint-cards/blueprint-card, then as a direct child. Without a reply template the
            // search fails and an error is logged.
            RectTransform template = _replyTemplate != null
                ? _replyTemplate.Find("blueprint-cards/blueprint-card") as RectTransform
                : null;
            if (template == null && _replyTemplate != null)
            {
                template = _replyTemplate.Find("blueprint-card") as RectTransform;
            }
            if (template == null)
            {
                Plugin.Log.LogError("[UI] prefab 缺少 blueprint-card 模板，无法创建蓝图卡片");
                return null;
            }
            // The clone is parented to _content, so it becomes a sibling in the message list
            // rather than part of a reply, and it is not added to _items here.
            GameObject go = UnityEngine.Object.Instantiate(template.gameObject, _content, false);
            go.name = "blueprint-card-" + (++_itemSeq);
            go.SetActive(true);
            var view = BindCardView(go);
            if (view == null)
            {
                UnityEngine.Object.Destroy(go);
                return null;
            }
            view.Card = card;
            ApplyCard(view, card);
            return go;
        }

        /// <summary>在蓝图卡片内创建一个带文字的按钮。</summary>
        private void CreateCardButton(RectTransform parent, string labelText, Color background, Action onClick)
        {
            // The button gets a width between 84 and 92 and a height of 26, and a tint that keeps
            // the background colour when idle. Highlighted scales it by 1.25, pressed by 0.82, and
            // disabled halves it.
            RectTransform node = UiFactory.Node("button", parent);
            var layout = node.gameObject.AddComponent<LayoutElement>();
            layout.minWidth = 84;
            layout.preferredWidth = 92;
            layout.preferredHeight = 26;
            Image image = node.gameObject.AddComponent<Image>();
            image.color = background;
            image.raycastTarget = true;
            Button button = node.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            button.transition = Selectable.Transition.ColorTint;
            ColorBlock colors = button.colors;
            colors.normalColor = Color.white;
            colors.highlightedColor = new Color(1.25f, 1.25f, 1.25f, 1f);
            colors.pressedColor = new Color(0.82f, 0.82f, 0.82f, 1f);
            colors.selectedColor = Color.white;
            colors.disabledColor = new Color(0.5f, 0.5f, 0.5f, 0.5f);
            colors.colorMultiplier = 1f;
            colors.fadeDuration = 0.08f;
            button.colors = colors;
            // Exceptions from the callback are caught and logged as warnings, so a failing action
            // never escapes the Unity click event. A null callback does nothing.
            button.onClick.AddListener(delegate
            {
                try
                {
                    onClick?.Invoke();
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("[UI] 蓝图卡片动作失败：" + ex.Message);
                }
            });
            RectTransform labelNode = UiFactory.Node("label", node);
            UiFactory.Stretch(labelNode, 0f, 0f, 0f, 0f);
            // The font is one point below _fontSize but never under 10. For example, 14 gives 13
            // and 9 gives 10.
            Text label = UiFactory.AddLabel(labelNode, _bodyFont, Mathf.Max(10, _fontSize - 1), _textMain, TextAnchor.MiddleCenter, true);
            label.text = labelText;
            label.horizontalOverflow = HorizontalWrapMode.Overflow;
            label.verticalOverflow = VerticalWrapMode.Truncate;
        }

        private void RequestCardAction(BlueprintCardInfo card, BlueprintCardAction action)
        {
            // Raises the event for whoever handles card actions. With no subscribers the click
            // does nothing.
            BlueprintCardActionRequested?.Invoke(card, action);
        }

        /// <summary>
        /// Only the four exact source strings map to localized labels. Any other value, including
        /// null, gives null.
        /// </summary>
        private static string SourceLabel(string source)
        {
            if (source == "generated")
            {
                return Strings.Get("blueprint.card.source.generated");
            }
            if (source == "downloaded")
            {
                return Strings.Get("blueprint.card.source.downloaded");
            }
            if (source == "copied")
            {
                return Strings.Get("blueprint.card.source.copied");
            }
            if (source == "written")
            {
                return Strings.Get("blueprint.card.source.written");
            }
            return null;
        }

        /// <summary>紧凑的蓝图参数行，不重复卡名。</summary>
        private static string BuildBlueprintMeta(BlueprintCardInfo card)
        {
            // card must be non-null because its fields are read directly. Each part is added only
            // when present or positive, in the order item, rate, building count, size, author,
            // version, license.
            var parts = new List<string>(6);
            if (!string.IsNullOrEmpty(card.Item))
            {
                parts.Add(card.Item);
            }
            if (card.Rate > 0)
            {
                // The rate uses invariant culture with at most two decimals: 12.5 gives "12.5", 30
                // gives "30" and 1.256 gives "1.26".
                parts.Add(Strings.Get("blueprint.card.meta.rate", card.Rate.ToString("0.##", CultureInfo.InvariantCulture)));
            }
            if (card.Buildings > 0)
            {
                parts.Add(Strings.Get("blueprint.card.meta.buildings", card.Buildings));
            }
            // Size appears only when both width and height are positive.
            if (card.Width > 0 && card.Height > 0)
            {
                parts.Add(Strings.Get("blueprint.card.meta.size", card.Width, card.Height));
            }
            if (!string.IsNullOrEmpty(card.Author))
            {
                parts.Add(Strings.Get("blueprint.card.meta.author", card.Author));
            }
            if (!string.IsNullOrEmpty(card.Version))
            {
                parts.Add(Strings.Get("blueprint.card.meta.version", card.Version));
            }
            if (!string.IsNullOrEmpty(card.License))
            {
                parts.Add(Strings.Get("blueprint.card.meta.license", card.License));
            }
            // Parts are joined with " · ". With no parts the result is an empty string.
            return string.Join(" · ", parts.ToArray());
        }

        /// <summary>按卡片的 ItemId 从游戏物品原型（LDB.items）取产物物品图标。</summary>
        private static Sprite ResolveBlueprintIcon(BlueprintCardInfo card)
        {
            // An ItemId of zero or below has no product icon and returns null without touching
            // LDB.
            if (card == null || card.ItemId <= 0)
            {
                return null;
            }
            // Any exception from the item lookup is swallowed and returns null, so a card without
            // an icon still renders.
            try
            {
                if (LDB.items == null)
                {
                    return null;
                }
                ItemProto proto = LDB.items.Select(card.ItemId);
                return proto != null ? proto.iconSprite : null;
            }
            catch
            {
                return null;
            }
        }
    }
}
