/*
 * A Button whose content is three children added in order: an overlay, a vector icon and a text
 * label, each tagged with its own USS class. Size and ShowLabel only toggle modifier classes,
 * which leaves layout and visibility to the stylesheet. Icon and Label forward straight to the
 * child elements.
 */
using UnityEngine;
using UnityEngine.UIElements;
namespace QuanoRen.UIToolkit
{
	[UxmlElement]
	public partial class JigIconButton : UnityEngine.UIElements.Button
	{
		public enum IconButtonSize
		{
			Small,
			Regular
		}
		private const string USS_BASE = "jig-icon-button";
		private const string USS_REGULAR = "jig-icon-button--regular";
		private const string USS_OVERLAY = "jig-icon-button__overlay";
		private const string USS_ICON = "jig-icon-button__icon";
		private const string USS_LABEL = "jig-icon-button__label";
		private const string USS_LABEL_HIDDEN = "jig-icon-button__label--hidden";
		private readonly JigOverlay m_Overlay;
		private readonly JigIcon m_Icon;
		private readonly Label m_Label;
		private IconButtonSize m_Size;
		private bool m_ShowLabel;
		[UxmlAttribute]
		public IconButtonSize Size
		{
			get
			{
				return m_Size;
			}
			set
			{
				m_Size = value;
				// Small, the enum default, is simply the absence of the modifier class.
				EnableInClassList("jig-icon-button--regular", value == IconButtonSize.Regular);
			}
		}
		[UxmlAttribute]
		public VectorImage Icon
		{
			get
			{
				return m_Icon.Image;
			}
			set
			{
				m_Icon.Image = value;
			}
		}
		[UxmlAttribute]
		public string Label
		{
			// This reads the child label, not the Button's own text.
			get
			{
				return m_Label.text;
			}
			set
			{
				m_Label.text = value;
			}
		}
		[UxmlAttribute]
		public bool ShowLabel
		{
			get
			{
				return m_ShowLabel;
			}
			set
			{
				m_ShowLabel = value;
				m_Label.EnableInClassList("jig-icon-button__label--hidden", !value);
			}
		}
		public JigIconButton()
		{
			AddToClassList("jig-icon-button");
			m_Overlay = new JigOverlay("jig-icon-button__overlay");
			Add(m_Overlay);
			m_Icon = new JigIcon("jig-icon-button__icon");
			Add(m_Icon);
			m_Label = new Label();
			m_Label.AddToClassList("jig-icon-button__label");
			// The label starts hidden, matching ShowLabel's default of false.
			m_Label.AddToClassList("jig-icon-button__label--hidden");
			// The label ignores picking so clicks land on the button itself.
			m_Label.pickingMode = PickingMode.Ignore;
			Add(m_Label);
		}
	}
}
