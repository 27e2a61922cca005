/*
 * Replaces a ScrollView's built-in scrollers with a custom vertical lane and handle. A scheduled
 * poll every 16 ms reads the scroll offset and raises Scrolled when it moved since the last poll.
 * The same poll also sizes and positions the handle. Dragging the handle writes back into the
 * scroll offset, and the next poll moves the handle to match.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;
namespace QuanoRen.UIToolkit
{
	public class JigScrollbar : VisualElement
	{
		private const string USS_LANE = "jig-scrollbar";
		private const string USS_HANDLE = "jig-scrollbar__handle";
		private const string USS_OVERLAY = "jig-scrollbar__handle-overlay";
		private const string USS_HANDLE_PRESSED = "jig-scrollbar__handle--pressed";
		private const float HANDLE_INSET = 2f;
		private const float MIN_HANDLE_HEIGHT = 24f;
		private const float SCROLL_EPSILON = 1f;
		private const long SYNC_INTERVAL_MS = 16L;
		private readonly ScrollView m_Scroll;
		private readonly VisualElement m_Handle;
		private bool m_Dragging;
		private float m_GrabPointerY;
		private float m_GrabScrollY;
		private float m_HandleHeight = float.NaN;
		private float m_HandleTop = float.NaN;
		private bool m_HandleVisible;
		private Vector2 m_LastScrollOffset;
		public event Action Scrolled;
		public JigScrollbar(ScrollView scroll)
		{
			m_Scroll = scroll;
			m_LastScrollOffset = scroll.scrollOffset;
			m_Scroll.verticalScrollerVisibility = ScrollerVisibility.Hidden;
			m_Scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
			AddToClassList("jig-scrollbar");
			pickingMode = PickingMode.Ignore;
			m_Handle = new VisualElement
			{
				name = "handle"
			};
			m_Handle.AddToClassList("jig-scrollbar__handle");
			Add(m_Handle);
			m_Handle.Add(new JigOverlay("jig-scrollbar__handle-overlay")
			{
				name = "overlay"
			});
			schedule.Execute((Action)SyncHandle).Every(16L);
			m_Handle.RegisterCallback<PointerDownEvent>(OnHandlePointerDown);
			m_Handle.RegisterCallback<PointerMoveEvent>(OnHandlePointerMove);
			m_Handle.RegisterCallback<PointerUpEvent>(OnHandlePointerUp);
		}
		/// <summary>
		/// This is the lane height minus the 2px inset at both the top and the bottom.
		/// </summary>
		private float TrackHeight => base.layout.height - 4f;
		private void SyncHandle()
		{
			Vector2 scrollOffset = m_Scroll.scrollOffset;
			if (scrollOffset != m_LastScrollOffset)
			{
				m_LastScrollOffset = scrollOffset;
				// This fires for any offset change, whatever caused it, at most once per poll.
				this.Scrolled?.Invoke();
			}
			float trackHeight = TrackHeight;
			float height = m_Scroll.contentViewport.layout.height;
			float highValue = m_Scroll.verticalScroller.highValue;
			// The handle is hidden when the content scrolls by at most one pixel or when the lane
			// or viewport has no height.
			if (!(highValue <= 1f) && !(trackHeight <= 0f) && !(height <= 0f))
			{
				float num = height + highValue;
				// Length follows the viewport/content ratio with a 24px floor. With lane 196,
				// viewport 300 and highValue 900, the length is 196*300/1200 = 49. An offset of
				// 450 gives t 0.5 and top 2 + 0.5*147 = 75.5.
				float num2 = Mathf.Max(24f, trackHeight * (height / num));
				float t = Mathf.Clamp01(m_Scroll.scrollOffset.y / highValue);
				float num3 = 2f + t * (trackHeight - num2);
				// Styles are written only when something changed, not on every tick.
				if (!m_HandleVisible || !(num2 == m_HandleHeight) || !(num3 == m_HandleTop))
				{
					m_HandleVisible = true;
					m_HandleHeight = num2;
					m_HandleTop = num3;
					m_Handle.style.visibility = StyleKeyword.Null;
					m_Handle.style.height = num2;
					m_Handle.style.top = num3;
				}
			}
			else if (m_HandleVisible)
			{
				m_HandleVisible = false;
				m_Handle.style.visibility = Visibility.Hidden;
			}
		}
		private void OnHandlePointerDown(PointerDownEvent evt)
		{
			m_Dragging = true;
			m_GrabPointerY = evt.position.y;
			m_GrabScrollY = m_Scroll.scrollOffset.y;
			m_Handle.EnableInClassList("jig-scrollbar__handle--pressed", value: true);
			// Capture keeps move and up events reaching the handle after the pointer leaves it.
			PointerCaptureHelper.CapturePointer(m_Handle, evt.pointerId);
			evt.StopPropagation();
		}
		private void OnHandlePointerMove(PointerMoveEvent evt)
		{
			if (m_Dragging)
			{
				float num = TrackHeight - m_Handle.layout.height;
				float highValue = m_Scroll.verticalScroller.highValue;
				if (!(num <= 0f) && !(highValue <= 0f))
				{
					// Pointer travel is divided by the handle's free travel and scaled to
					// highValue. With 147px free and highValue 900, a 49px drag scrolls 300.
					float num2 = m_GrabScrollY + (evt.position.y - m_GrabPointerY) / num * highValue;
					m_Scroll.scrollOffset = new Vector2(m_Scroll.scrollOffset.x, Mathf.Clamp(num2, 0f, highValue));
				}
			}
		}
		private void OnHandlePointerUp(PointerUpEvent evt)
		{
			if (m_Dragging)
			{
				m_Dragging = false;
				m_Handle.EnableInClassList("jig-scrollbar__handle--pressed", value: false);
				PointerCaptureHelper.ReleasePointer(m_Handle, evt.pointerId);
				evt.StopPropagation();
			}
		}
	}
}
