// Stand-in for the game's own UI widgets (UIButton, UIComboBox, UISwitch, UIToggle,
// UIInputField, the pickers, the message box), which cannot be had here. Each keeps its state in
// plain members; clicks and choices raise the same events the game's widgets raise.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>The game's scripted button: a click raises onClick with the button's data.</summary>
public partial class UIButton : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
{
    [Serializable]
    public partial struct TipSettings
    {
        public int corner;
        public string tipTitle;
        public string tipText;
        public float delay;
        public float width;
    }

    [Serializable]
    public partial class Transition
    {
        public Graphic target;
        public Color normalColor = Color.white;
        public Color mouseoverColor = Color.white;
        public Color pressedColor = Color.white;
        public Color disabledColor = Color.white;
    }

    /// <summary>Raised on a left click (the game keeps the delegate in a non-public field).</summary>
    public event Action<int> onClick;

    public int data;
    public Button button;
    public TipSettings tips;
    public Transition[] transitions = new Transition[0];
    public bool highlighted;
    public bool isPointerEnter;

    /// <summary>The tip the game would show on hover (title, text), as last updated.</summary>
    public string shownTipTitle;

    protected void Awake() { if (button == null) button = GetComponent<Button>(); }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (eventData.button != PointerEventData.InputButton.Left) return;
        if (button != null && !button.IsInteractable()) return;
        onClick?.Invoke(data);
    }

    public void OnPointerEnter(PointerEventData eventData) { isPointerEnter = true; RefreshTransitionsImmediately(); }

    public void OnPointerExit(PointerEventData eventData) { isPointerEnter = false; RefreshTransitionsImmediately(); }

    public void UpdateTip() { shownTipTitle = tips.tipTitle; }

    /// <summary>Each transition's target takes its normal (or hover) colour.</summary>
    public void RefreshTransitionsImmediately()
    {
        if (transitions == null) return;
        foreach (Transition t in transitions)
            if (t != null && t.target != null) t.target.color = isPointerEnter ? t.mouseoverColor : t.normalColor;
    }
}

/// <summary>The game's drop-down: items with data, a selected index, an index-change event.</summary>
public partial class UIComboBox : MonoBehaviour, IPointerClickHandler
{
    private int _itemIndex = -1;

    public List<string> Items = new List<string>();
    public List<int> ItemsData = new List<int>();
    public bool translated;
    public Text m_Text;
    public UnityEvent onItemIndexChange = new UnityEvent();
    public RectTransform m_DropDownList;
    public bool isDroppedDown;

    /// <summary>Setting the index shows the item and raises onItemIndexChange when it changes.</summary>
    public int itemIndex
    {
        get { return _itemIndex; }
        set
        {
            int v = Items.Count == 0 ? -1 : Mathf.Clamp(value, -1, Items.Count - 1);
            if (v == _itemIndex) return;
            _itemIndex = v;
            UpdateText();
            onItemIndexChange.Invoke();
        }
    }

    public string text
    {
        get { return m_Text != null ? m_Text.text : string.Empty; }
        set { if (m_Text != null) m_Text.text = value; }
    }

    public int currentData { get { return _itemIndex >= 0 && _itemIndex < ItemsData.Count ? ItemsData[_itemIndex] : 0; } }

    public void UpdateItems() { if (_itemIndex >= Items.Count) _itemIndex = Items.Count - 1; UpdateText(); }

    private void UpdateText()
    {
        if (m_Text == null) return;
        string item = _itemIndex >= 0 && _itemIndex < Items.Count ? Items[_itemIndex] : string.Empty;
        m_Text.text = translated || !Localization.CanTranslate(item) ? item : Localization.Translate(item);
    }

    public void SetIndexWithoutNotify(int index)
    {
        _itemIndex = Items.Count == 0 ? -1 : Mathf.Clamp(index, -1, Items.Count - 1);
        UpdateText();
    }

    /// <summary>Opens or closes the list; an open list shows one clickable row per item ("item-N").</summary>
    public void OnPopButtonClick()
    {
        isDroppedDown = !isDroppedDown;
        if (m_DropDownList == null) return;
        if (isDroppedDown)
        {
            foreach (Transform old in m_DropDownList) Destroy(old.gameObject);
            for (int i = 0; i < Items.Count; i++)
            {
                GameObject row = new GameObject("item-" + i, typeof(RectTransform));
                row.transform.SetParent(m_DropDownList, false);
                row.AddComponent<Text>().text = Items[i];
                row.AddComponent<ComboItem>().Set(this, i);
            }
        }
        m_DropDownList.gameObject.SetActive(isDroppedDown);
    }

    public void OnPointerClick(PointerEventData eventData) { OnPopButtonClick(); }

    /// <summary>One row of an open list.</summary>
    private sealed class ComboItem : MonoBehaviour, IPointerClickHandler
    {
        private UIComboBox _owner;
        private int _index;

        public void Set(UIComboBox owner, int index) { _owner = owner; _index = index; }

        public void OnPointerClick(PointerEventData eventData) { _owner.OnItemButtonClick(_index); }
    }

    /// <summary>Host: the player picks an item from the open list.</summary>
    public void OnItemButtonClick(int index)
    {
        isDroppedDown = false;
        if (m_DropDownList != null) m_DropDownList.gameObject.SetActive(false);
        itemIndex = index;
    }
}

/// <summary>The game's on/off switch.</summary>
public partial class UISwitch : MonoBehaviour
{
    public bool isOn;

    public void SetToggleNoEvent(bool value) { isOn = value; }
}

/// <summary>The game's toggle decoration over a Unity Toggle.</summary>
public partial class UIToggle : MonoBehaviour
{
    public Toggle toggle;
}

/// <summary>The game's input-field helper: an icon-select button beside the field.</summary>
public partial class UIInputField : MonoBehaviour
{
    public InputField inputField;
    public UIButton iconSelectBtn;
    /// <summary>Where the icon picker pops up for this field.</summary>
    public Func<Vector2> calcIconPickerPopupPos;
}

/// <summary>The game's generic pop-up menu button.</summary>
public partial class UIGenericMenuButton : MonoBehaviour
{
}

/// <summary>The game's signal-icon picker: one picker at a time, the pick reported by callback.</summary>
public partial class UISignalTagPicker : ManualBehaviour
{
    public static bool isOpened;
    public static RectTransform _PickerTrans;
    public static Vector2 lastPosition;
    private static Action<int> _onPick;

    public static void Popup(Vector2 pos, Action<int> onReturn)
    {
        isOpened = true;
        lastPosition = pos;
        _onPick = onReturn;
    }

    public static void Close() { isOpened = false; _onPick = null; }

    /// <summary>Host: the player picks a signal icon.</summary>
    public static void Pick(int signalId)
    {
        Action<int> cb = _onPick;
        Close();
        cb?.Invoke(signalId);
    }
}

/// <summary>The game's colour picker: the colour index and the alpha reported by callbacks.</summary>
public partial class UISimpleColorPicker : ManualBehaviour
{
    public static bool isOpened;
    public static short currentColor;
    private static Action<int> _onColor;
    private static Action<int> _onAlpha;

    public RectTransform pickerTrans;

    public static void Popup(Vector2 pos, short color, Action<int> onColor, Action<int> onAlpha)
    {
        isOpened = true;
        currentColor = color;
        _onColor = onColor;
        _onAlpha = onAlpha;
    }

    public static void Close() { isOpened = false; _onColor = null; _onAlpha = null; }

    /// <summary>Host: the player picks a palette colour.</summary>
    public static void Pick(int colorIndex) { _onColor?.Invoke(colorIndex); }
}

/// <summary>The game's modal message box: the buttons' callbacks run when the host answers.</summary>
public partial class UIMessageBox
{
    public static UIMessageBox current;

    public string title;
    public string message;
    public string[] buttons;
    private Action[] _responses;

    public static UIMessageBox Show(string title, string message, string btn1, string btn2, int type, Action response1, Action response2)
    {
        current = new UIMessageBox { title = title, message = message, buttons = new[] { btn1, btn2 }, _responses = new[] { response1, response2 } };
        return current;
    }

    /// <summary>Host: the player presses button 0 or 1.</summary>
    public void Answer(int index)
    {
        if (current == this) current = null;
        if (_responses != null && index >= 0 && index < _responses.Length) _responses[index]?.Invoke();
    }
}
