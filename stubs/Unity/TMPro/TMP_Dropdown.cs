// Stand-in for TextMeshPro's dropdown: a list of options, the chosen index shown in its caption, onValueChanged
// when the choice changes. Nothing is drawn. As TextMeshPro's own dropdown object is made, a dropdown holds its
// caption: a "Label" text child; open, it holds a "Dropdown List" of toggles "Item N: text" (with their
// "Item Label") that choose an option. One list is open at a time: as the blocker an open list lays over the
// screen does, opening another list or a click elsewhere closes it.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_Dropdown : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable]
        public class OptionData
        {
            [SerializeField] string m_Text;
            [SerializeField] Sprite m_Image;

            public OptionData() { }
            public OptionData(string text) { m_Text = text; }
            public OptionData(Sprite image) { m_Image = image; }
            public OptionData(string text, Sprite image) { m_Text = text; m_Image = image; }

            public string text { get => m_Text; set => m_Text = value; }
            public Sprite image { get => m_Image; set => m_Image = value; }
        }

        [Serializable] public class DropdownEvent : UnityEvent<int> { }

        [SerializeField] RectTransform m_Template;
        [SerializeField] TMP_Text m_CaptionText;
        [SerializeField] Image m_CaptionImage;
        [SerializeField] Graphic m_Placeholder;
        [SerializeField] int m_Value;
        [SerializeField] List<OptionData> m_Options = new List<OptionData>();
        [SerializeField] DropdownEvent m_OnValueChanged = new DropdownEvent();

        public RectTransform template { get => m_Template; set => m_Template = value; }
        public TMP_Text captionText { get => m_CaptionText; set { m_CaptionText = value; RefreshShownValue(); } }
        public Image captionImage { get => m_CaptionImage; set { m_CaptionImage = value; RefreshShownValue(); } }
        public Graphic placeholder { get => m_Placeholder; set { m_Placeholder = value; RefreshShownValue(); } }
        public List<OptionData> options { get => m_Options; set { m_Options = value; RefreshShownValue(); } }
        public DropdownEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public bool IsExpanded { get; private set; }

        public int value
        {
            get => m_Value;
            set => SetValue(value, true);
        }

        protected override void Awake()
        {
            base.Awake();
            if (m_CaptionText != null) return;
            m_CaptionText = TextMeshProUGUI.AddChild(transform, "Label");
            RefreshShownValue();
        }

        public void SetValueWithoutNotify(int input) => SetValue(input, false);

        void SetValue(int input, bool sendCallback)
        {
            input = Mathf.Clamp(input, -1, m_Options.Count - 1);
            if (m_Value == input) return;
            m_Value = input;
            RefreshShownValue();
            if (sendCallback) m_OnValueChanged.Invoke(m_Value);
        }

        public void RefreshShownValue()
        {
            OptionData data = m_Value >= 0 && m_Value < m_Options.Count ? m_Options[m_Value] : null;
            if (m_CaptionText != null) m_CaptionText.text = data?.text ?? "";
            if (m_CaptionImage != null)
            {
                m_CaptionImage.sprite = data?.image;
                m_CaptionImage.enabled = data?.image != null;
            }
            if (m_Placeholder != null) m_Placeholder.enabled = data == null;
        }

        public void AddOptions(List<OptionData> newOptions)
        {
            m_Options.AddRange(newOptions);
            RefreshShownValue();
        }

        public void AddOptions(List<string> newOptions)
        {
            foreach (string option in newOptions) m_Options.Add(new OptionData(option));
            RefreshShownValue();
        }

        public void AddOptions(List<Sprite> newOptions)
        {
            foreach (Sprite option in newOptions) m_Options.Add(new OptionData(option));
            RefreshShownValue();
        }

        public void ClearOptions()
        {
            m_Options.Clear();
            m_Value = 0;
            RefreshShownValue();
        }

        GameObject m_List;
        static readonly List<TMP_Dropdown> s_Expanded = new List<TMP_Dropdown>();

        public void Show()
        {
            if (!IsActive() || !IsInteractable() || IsExpanded) return;
            foreach (TMP_Dropdown other in s_Expanded.ToArray()) other.Hide();
            IsExpanded = true;
            s_Expanded.Add(this);
            m_List = new GameObject("Dropdown List", typeof(RectTransform));
            m_List.transform.SetParent(transform, false);
            for (int i = 0; i < m_Options.Count; i++)
            {
                int index = i;
                var item = new GameObject($"Item {i}: {m_Options[i].text}", typeof(RectTransform));
                item.transform.SetParent(m_List.transform, false);
                var toggle = item.AddComponent<Toggle>();
                toggle.SetIsOnWithoutNotify(i == m_Value);
                toggle.onValueChanged.AddListener(_ => { Hide(); value = index; });
                TextMeshProUGUI.AddChild(item.transform, "Item Label").text = m_Options[i].text;
            }
        }

        public void Hide()
        {
            IsExpanded = false;
            s_Expanded.Remove(this);
            if (m_List != null) Destroy(m_List);
            m_List = null;
        }

        // The blocker's click: a click outside an open list's dropdown closes the list.
        internal static void ClickedAt(GameObject target)
        {
            foreach (TMP_Dropdown open in s_Expanded.ToArray())
                if (open == null || target == null || !target.transform.IsChildOf(open.transform)) open.Hide();
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (IsExpanded) Hide();
            else Show();
        }

        public virtual void OnSubmit(BaseEventData eventData) => Show();
    }

    public class TMP_SpriteAsset : ScriptableObject { }
}
