/*
 * Paints a two-color linear gradient across the element's content rect, filled inside a rounded
 * rectangle whose corner radii come from the resolved border-radius styles. Start color, end color
 * and angle in degrees can be set as UXML attributes or through custom USS properties. Each
 * setter, each changed style value and each geometry change marks the element for repaint. The
 * repaint callback then builds the gradient, traces the path and fills it.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;
namespace QuanoRen.UIToolkit
{
	[UxmlElement]
	public partial class JigGradientBox : VisualElement
	{
		/// <summary>
		/// These are optional style overrides for the three values. When a stylesheet sets one and
		/// it differs, OnCustomStyleResolved overwrites the field, so whichever of attribute and
		/// style is applied later wins.
		/// </summary>
		private static readonly CustomStyleProperty<Color> START_PROPERTY = new CustomStyleProperty<Color>("--gradient-start");
		private static readonly CustomStyleProperty<Color> END_PROPERTY = new CustomStyleProperty<Color>("--gradient-end");
		private static readonly CustomStyleProperty<float> ANGLE_PROPERTY = new CustomStyleProperty<float>("--gradient-angle");
		private float m_Angle;
		/// <summary>
		/// Both colors start fully transparent, so a box with nothing set fills invisibly.
		/// </summary>
		private Color m_StartColor = Color.clear;
		private Color m_EndColor = Color.clear;
		[UxmlAttribute]
		public Color StartColor
		{
			get
			{
				return m_StartColor;
			}
			set
			{
				m_StartColor = value;
				MarkDirtyRepaint();
			}
		}
		[UxmlAttribute]
		public Color EndColor
		{
			get
			{
				return m_EndColor;
			}
			set
			{
				m_EndColor = value;
				MarkDirtyRepaint();
			}
		}
		[UxmlAttribute]
		public float Angle
		{
			get
			{
				return m_Angle;
			}
			set
			{
				m_Angle = value;
				MarkDirtyRepaint();
			}
		}
		public JigGradientBox()
		{
			base.pickingMode = PickingMode.Ignore;
			base.generateVisualContent = (Action<MeshGenerationContext>)Delegate.Combine(base.generateVisualContent, new Action<MeshGenerationContext>(OnGenerateVisualContent));
			RegisterCallback<CustomStyleResolvedEvent>((EventCallback<CustomStyleResolvedEvent>)OnCustomStyleResolved);
			// The gradient endpoints and corner arcs depend on the rect, so each size or position
			// change needs a redraw.
			RegisterCallback<GeometryChangedEvent>((EventCallback<GeometryChangedEvent>)delegate
			{
				MarkDirtyRepaint();
			});
		}
		private void OnCustomStyleResolved(CustomStyleResolvedEvent _)
		{
			bool flag = false;
			if (base.customStyle.TryGetValue(START_PROPERTY, out var value) && value != m_StartColor)
			{
				m_StartColor = value;
				flag = true;
			}
			if (base.customStyle.TryGetValue(END_PROPERTY, out var value2) && value2 != m_EndColor)
			{
				m_EndColor = value2;
				flag = true;
			}
			// Approximate comparison stops tiny float differences from forcing a repaint;
			// properties the style does not set keep their current values.
			if (base.customStyle.TryGetValue(ANGLE_PROPERTY, out var value3) && !Mathf.Approximately(value3, m_Angle))
			{
				m_Angle = value3;
				flag = true;
			}
			if (flag)
			{
				MarkDirtyRepaint();
			}
		}
		private void OnGenerateVisualContent(MeshGenerationContext context)
		{
			Rect contentRect = base.contentRect;
			// Nothing is drawn when either side is under one pixel.
			if (!(contentRect.width < 1f) && !(contentRect.height < 1f))
			{
				Painter2D painter2D = context.painter2D;
				painter2D.fillGradient = MakeGradient(contentRect);
				AppendRoundedRectPath(painter2D, contentRect);
				painter2D.Fill();
			}
		}
		private FillGradient MakeGradient(Rect rect)
		{
			// Angle 0 gives a direction pointing up (screen y grows down), and 90 points right.
			// The corners are projected onto it, and from/to sit on the line through the centre at
			// the smallest and largest projection. For a 100x50 rect at the origin with angle 0,
			// the projections are 0,0,-50,-50 and the centre's is -25, so from is (50,50) at the
			// bottom and to is (50,0) at the top.
			float num = m_Angle * (MathF.PI / 180f);
			Vector2 vector = new Vector2(Mathf.Sin(num), 0f - Mathf.Cos(num));
			float a = Vector2.Dot(new Vector2(rect.xMin, rect.yMin), vector);
			float b = Vector2.Dot(new Vector2(rect.xMax, rect.yMin), vector);
			float a2 = Vector2.Dot(new Vector2(rect.xMax, rect.yMax), vector);
			float b2 = Vector2.Dot(new Vector2(rect.xMin, rect.yMax), vector);
			float num2 = Mathf.Min(Mathf.Min(a, b), Mathf.Min(a2, b2));
			float num3 = Mathf.Max(Mathf.Max(a, b), Mathf.Max(a2, b2));
			Vector2 center = rect.center;
			float num4 = Vector2.Dot(center, vector);
			Vector2 from = center + vector * (num2 - num4);
			Vector2 to = center + vector * (num3 - num4);
			return FillGradient.MakeLinearGradient(m_StartColor, m_EndColor, from, to, AddressMode.Clamp);
		}
		private void AppendRoundedRectPath(Painter2D painter, Rect rect)
		{
			// Each radius is capped at half the shorter side so arcs cannot overlap; a 40x20 rect
			// asking for 30 gets 10.
			float a = Mathf.Min(rect.width, rect.height) * 0.5f;
			float num = Mathf.Clamp(base.resolvedStyle.borderTopLeftRadius, 0f, a);
			float num2 = Mathf.Clamp(base.resolvedStyle.borderTopRightRadius, 0f, a);
			float num3 = Mathf.Clamp(base.resolvedStyle.borderBottomRightRadius, 0f, a);
			float num4 = Mathf.Clamp(base.resolvedStyle.borderBottomLeftRadius, 0f, a);
			Vector2 p = new Vector2(rect.xMin, rect.yMin);
			Vector2 vector = new Vector2(rect.xMax, rect.yMin);
			Vector2 vector2 = new Vector2(rect.xMax, rect.yMax);
			Vector2 p2 = new Vector2(rect.xMin, rect.yMax);
			painter.BeginPath();
			// The path starts where the top-left arc ends and runs clockwise, with each ArcTo
			// rounding one corner; the last one rounds top-left back to the start.
			painter.MoveTo(new Vector2(rect.xMin + num, rect.yMin));
			painter.ArcTo(vector, vector2, num2);
			painter.ArcTo(vector2, p2, num3);
			painter.ArcTo(p2, p, num4);
			painter.ArcTo(p, vector, num);
			painter.ClosePath();
		}
	}
}
