/*
 * Shows short assistant notices (replies, confirmations and questions) in the game's advisor-tip
 * banner, one at a time. The Notify methods build text with AdvisorText and queue it under a fixed
 * proto ID. Tick runs every frame: when the banner is idle it takes the head of the queue and
 * calls Show. Show fills the matching proto, appending it to LDB.advisorTips if it is absent,
 * forces showAdvisorTips on and runs the tip. The notice moves from _askedId to _shownId once the
 * banner's playingTip reports that ID, or it is dropped after a timeout. Each of these exits
 * restores the saved showAdvisorTips value.
 */
using System;
using System.Collections.Generic;
using DallaTor.Common.Text;
using DallaTor.Game;
using DallaTor.I18n;
using DallaTor.Input;
using UnityEngine;

namespace DallaTor.UI
{
    /// <summary>
    /// 飞船助理回复的图形提示：借游戏自己的顾问提示 UI（UIAdvisorTip）播放。
    /// 每类通告用一个固定的提示原型 ID，必要时把原型追加进 LDB.advisorTips；
    /// 只有确认当前在播的条目是我们的 ID，才把它记为已显示。
    /// </summary>
    internal sealed class AdvisorNotifier
    {
        /// <summary>
        /// There is one fixed proto ID per kind of notice. The queue holds at most one notice per
        /// ID, and EnsureProto reuses or creates the proto with that ID.
        /// </summary>
        public const int ReplyTipId = 991001;
        public const int ConfirmTipId = 991002;
        public const int AskTipId = 991003;
        // 通告原型的最长停留时间（秒）。
        private const float NoticeSeconds = 15f;
        /// <summary>
        /// This is how many seconds Tick waits for playingTip to report the requested ID before it
        /// gives the notice up.
        /// </summary>
        private const float ShowTimeoutSeconds = 2.0f;

        private readonly HotkeyService _hotkey;
        private int _askedId;            // 已发出 RunAdvisorTip、还在等 playingTip 确认的通告
        private float _askedAt;
        private int _shownId;            // 已确认在横幅上的通告
        private float _retryAt;          // 显示没成之后的节流重试时刻
        /// <summary>
        /// _levelSaved tells whether _savedLevel holds the showAdvisorTips value that Show
        /// overrode. RestoreLevel writes that value back only once per save.
        /// </summary>
        private bool _levelSaved;
        private bool _savedLevel;
        /// <summary>
        /// Notices waiting for the banner are kept in first-in, first-out order. Enqueue caps the
        /// list at three.
        /// </summary>
        private readonly List<Notice> _pending = new List<Notice>(3);

        public AdvisorNotifier(HotkeyService hotkey) { _hotkey = hotkey; }

        /// <summary>回复带上触发它的那条问题；问题为空则用占位文本。</summary>
        public void NotifyReply(string question, string body)
        {
            // A blank reply body shows nothing. A blank question is replaced by a localized
            // placeholder.
            if (string.IsNullOrWhiteSpace(body)) return;
            string asked = string.IsNullOrWhiteSpace(question) ? Strings.Get("advisor.notice.unknown_question") : question;
            Enqueue(ReplyTipId, AdvisorText.ComposeReply(Strings.Get("advisor.notice.reply"), asked, body, HotkeyMarkup()));
        }

        public void NotifyConfirm(string title, string body)
        {
            // The notice is skipped only when both title and body are blank; either one is enough
            // to show it.
            if (string.IsNullOrWhiteSpace(title) && string.IsNullOrWhiteSpace(body)) return;
            Enqueue(ConfirmTipId, AdvisorText.ComposeConfirm(Strings.Get("advisor.notice.confirm"), title, body, HotkeyMarkup()));
        }

        public void NotifyAsk(List<AskQuestion> questions)
        {
            if (questions == null || questions.Count == 0) return;
            // Prompts are joined with a full-width semicolon, and null or blank prompts are
            // skipped. For example, prompts "A", "" and "B" give "A；B". If no prompt remains,
            // nothing is queued.
            System.Text.StringBuilder b = new System.Text.StringBuilder();
            foreach (AskQuestion q in questions)
            {
                if (q == null || string.IsNullOrWhiteSpace(q.Prompt)) continue;
                if (b.Length > 0) b.Append('；');
                b.Append(q.Prompt);
            }
            if (b.Length == 0) return;
            Enqueue(AskTipId, AdvisorText.ComposeAsk(Strings.Get("advisor.notice.ask"), b.ToString(), HotkeyMarkup()));
        }

        /// <summary>撤掉指定通告：移出队列；若正在播则淡出。</summary>
        public void Dismiss(int id)
        {
            _pending.RemoveAll(n => n.Id == id);
            // A notice still waiting for confirmation is faded out as well, because the banner may
            // already be playing it. Only a waiting notice restores showAdvisorTips here, since a
            // confirmed notice already restored it.
            if (_shownId == id || _askedId == id)
            {
                UIAdvisorTip tip = CurrentTip();
                if (tip != null && tip.active) tip.FadeOutAndStop();
                _shownId = 0;
            }
            if (_askedId == id)
            {
                _askedId = 0;
                RestoreLevel();
            }
        }

        /// <summary>清空队列，并撤掉本插件正在播的通告。</summary>
        public void DismissAll()
        {
            _pending.Clear();
            UIAdvisorTip tip = CurrentTip();
            // The banner is faded only while one of our notices is tracked, so a game tip playing
            // by itself is left alone.
            if (tip != null && tip.active && (_shownId != 0 || _askedId != 0)) tip.FadeOutAndStop();
            _shownId = 0;
            _askedId = 0;
            RestoreLevel();
        }

        /// <summary>每帧：确认自己的通告真的在播才归档；否则排空队列。</summary>
        public void Tick()
        {
            UIAdvisorTip tip = CurrentTip();
            // Outside a game, or when the banner is missing, every queued notice is thrown away
            // rather than kept for later.
            if (!GameRefs.IsInGame || tip == null) { _pending.Clear(); _shownId = 0; _askedId = 0; RestoreLevel(); return; }

            // Nothing else is shown while a notice is waiting for confirmation, and this branch
            // always returns.
            if (_askedId != 0)
            {
                // 要么已确认在播（转入 _shownId），要么超时放弃。
                AdvisorTipProto playing = tip.playingTip;
                // Example: a notice requested at t=10.0 whose ID playingTip never reports is given
                // up at the first check after t=12.0. It is not retried.
                if (playing != null && playing.ID == _askedId) { _shownId = _askedId; _askedId = 0; RestoreLevel(); }
                else if (Time.realtimeSinceStartup - _askedAt > ShowTimeoutSeconds)
                { _askedId = 0; RestoreLevel(); }
                return;
            }

            if (_shownId != 0)
            {
                // 横幅自己停了才算结束。
                if (tip.active) return;
                _shownId = 0;
            }

            // A banner busy with any tip, ours or the game's, holds back the queue.
            if (_pending.Count == 0 || tip.active) return;
            if (Time.realtimeSinceStartup < _retryAt) return;
            // The head is removed before Show so that a failed attempt can put it back at the
            // front. Retries are spaced one second apart.
            Notice next = _pending[0];
            _pending.RemoveAt(0);
            // 显示没成 → 塞回队首 + 节流重试，通告不能静默丢掉。
            if (!Show(tip, next)) { _pending.Insert(0, next); _retryAt = Time.realtimeSinceStartup + 1f; }
        }

        /// <summary>临时打开 showAdvisorTips 并播放通告；没播起来返回 false。</summary>
        private bool Show(UIAdvisorTip tip, Notice notice)
        {
            // The same proto is reused for every notice of its kind. So its Script is replaced
            // with this notice's text, and Preload is called before the tip is run.
            AdvisorTipProto proto = EnsureProto(notice.Id);
            if (proto == null) return false;
            proto.Script = notice.Text;
            proto.Preload();

            // The current showAdvisorTips value is saved before it is forced on, so the banner
            // plays even when tips are turned off. RestoreLevel puts the value back once the
            // notice is confirmed, times out or fails.
            _savedLevel = UIAdvisorTip.showAdvisorTips;
            _levelSaved = true;
            UIAdvisorTip.showAdvisorTips = true;
            _askedId = notice.Id;
            _askedAt = Time.realtimeSinceStartup;
            try
            {
                tip.RunAdvisorTip(notice.Id);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[顾问] 提示显示失败：" + ex.Message); _askedId = 0; RestoreLevel(); return false; }
            // RunAdvisorTip can return without activating the banner. That counts as a failure, so
            // Tick requeues the notice.
            if (!tip.active) { _askedId = 0; RestoreLevel(); return false; }
            return true;
        }

        private string HotkeyMarkup()
        {
            // Without a hotkey service, the markup shows a question mark.
            return AdvisorText.HotkeyMarkup(_hotkey != null ? _hotkey.Key.Format() : null);
        }

        private void Enqueue(int id, string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            // A new notice replaces any queued notice of the same kind and goes to the back.
            // Example: the queue [Reply, Confirm, Ask] plus a new Reply becomes [Confirm, Ask,
            // Reply].
            _pending.RemoveAll(n => n.Id == id);
            _pending.Add(new Notice { Id = id, Text = text });
            while (_pending.Count > 3) _pending.RemoveAt(0);
        }

        private void RestoreLevel()
        {
            if (!_levelSaved) return;
            UIAdvisorTip.showAdvisorTips = _savedLevel;
            _levelSaved = false;
        }

        private static UIAdvisorTip CurrentTip()
        {
            // Any failure while walking from UIRoot to the advisor tip is treated as having no
            // banner, which makes Tick clear the queue.
            try { UIRoot ui = GameRefs.UiRoot; UIGame game = ui != null ? ui.uiGame : null; return game != null ? game.advisorTip : null; }
            catch { return null; }
        }

        private static AdvisorTipProto EnsureProto(int id)
        {
            try
            {
                AdvisorTipProtoSet set = LDB.advisorTips;
                if (set == null || set.dataArray == null) return null;
                // An existing proto with this ID is reused, so a proto is appended only when the
                // set has none with that ID.
                foreach (AdvisorTipProto p in set.dataArray) if (p != null && p.ID == id) return p;

                // 条目只往队尾追加。
                var proto = new AdvisorTipProto
                {
                    Name = string.Format("DallaTor-notice-{0}", id),
                    SID = string.Format("DallaTor-notice-{0}", id),
                    ID = id,
                    Priority = 0,
                    MinLength = -1f,
                    MaxLength = NoticeSeconds,
                    DeterminatorName = string.Empty,
                    DeterminatorParams = Array.Empty<long>()
                };
                // The array is replaced by a copy one slot longer, with the new proto in the last
                // slot. OnAfterDeserialize is called after the swap so the set processes the grown
                // array.
                AdvisorTipProto[] grown = new AdvisorTipProto[set.dataArray.Length + 1];
                Array.Copy(set.dataArray, grown, set.dataArray.Length);
                grown[set.dataArray.Length] = proto;
                set.dataArray = grown;
                set.OnAfterDeserialize();
                Plugin.Log.LogInfo(string.Format("[顾问] 已注入提示原型 {0}。", id));
                return proto;
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[顾问] 注入提示原型失败：" + ex.Message); return null; }
        }

        private sealed class Notice
        {
            public int Id;
            public string Text;
        }
    }
}
