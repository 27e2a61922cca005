/*
 * A Button drawn as an underlined text link with an optional icon before the label. Text keeps the
 * plain string while the child label shows it wrapped in underline rich-text tags. Size and
 * ShowIcon only toggle modifier classes.
 */
using UnityEngine;
using UnityEngine.UIElements;
namespace QuanoRen.UIToolkit
{
	[UxmlElement]
	public partial class JigLink : UnityEngine.UIElements.Button
	{
		public enum LinkSize
		{
			Regular,
			Small
		}
		private const string USS_BASE = "jig-link";
		private const string USS_SMALL = "jig-link--small";
		private const string USS_ICON = "jig-link__icon";
		private const string USS_ICON_HIDDEN = "jig-link__icon--hidden";
		private const string USS_LABEL = "jig-link__label";
		private readonly JigIcon m_Icon;
		private readonly Label m_Label;
		private LinkSize m_Size;
		private string m_Text = string.Empty;
		private bool m_ShowIcon;
		[UxmlAttribute]
		public LinkSize Size
		{
			get
			{
				return m_Size;
			}
			set
			{
				m_Size = value;
				EnableInClassList("jig-link--small", value == LinkSize.Small);
			}
		}
		[UxmlAttribute]
		public string Text
		{
			get
			{
				return m_Text;
			}
			set
			{
				// Null becomes empty, so the getter never returns null and the label then shows
				// only the empty tags.
				m_Text = value ?? string.Empty;
				m_Label.text = "<u>" + m_Text + "</u>";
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
		public bool ShowIcon
		{
			get
			{
				return m_ShowIcon;
			}
			set
			{
				m_ShowIcon = value;
				m_Icon.EnableInClassList("jig-link__icon--hidden", !value);
			}
		}
		public JigLink()
		{
			AddToClassList("jig-link");
			m_Icon = new JigIcon("jig-link__icon");
			// The icon starts hidden, matching ShowIcon's default of false.
			m_Icon.AddToClassList("jig-link__icon--hidden");
			Add(m_Icon);
			// Rich text is enabled so the <u> tags added by Text render as an underline instead of
			// literal characters.
			m_Label = new Label
			{
				enableRichText = true
			};
			m_Label.AddToClassList("jig-link__label");
			m_Label.pickingMode = PickingMode.Ignore;
			Add(m_Label);
		}
	}
}
