/*
 * Models how one dragged animation moves between groups as plain values.
 * AnimationGroupMembershipDelta records a single neutral, exit or enter step, and
 * AnimationGroupDragMembershipEvent records a raw enter or exit seen during a drag.
 * AnimationGroupDragMembershipState combines these into the group the drag started in, whether it
 * was left, and which group was last entered. A state is rebuilt through With* copies or from a
 * delta list by FromDeltas, and ToDeltas turns it back into an exit-then-enter list. No member
 * changes anything in place.
 */
using System.Collections.Generic;

namespace QuanoRen.Core.Transitions
{
	/// <summary>
	/// Pure data delta for one animation group membership transition.
	/// This type contains no animation playback, UI, timeline, or iTween behavior.
	/// </summary>
	public readonly struct AnimationGroupMembershipDelta
	{
		/// <summary>
		/// False in default(AnimationGroupMembershipDelta), so a zero-filled delta never passes
		/// IsValid.
		/// </summary>
		private readonly bool _isInitialized;

		public readonly string GroupId;
		public readonly AnimationGroupMembershipDeltaKind Kind;
		public readonly AnimationGroupDragSide Side;

		private AnimationGroupMembershipDelta(string groupId, AnimationGroupMembershipDeltaKind kind, AnimationGroupDragSide side)
		{
			_isInitialized = true;
			GroupId = groupId;
			Kind = kind;
			Side = side;
		}

		/// <summary>
		/// Enter must name a Left or Right side and every other kind must carry None. The factories
		/// don't check this, so Enter(id, None) builds a delta that is invalid here and that
		/// FromDeltas skips.
		/// </summary>
		public bool IsValid
		{
			get
			{
				if (!_isInitialized)
					return false;

				if (string.IsNullOrEmpty(GroupId))
					return false;

				if (Kind == AnimationGroupMembershipDeltaKind.Enter
				    && Side != AnimationGroupDragSide.Left
				    && Side != AnimationGroupDragSide.Right)
					return false;

				if (Kind != AnimationGroupMembershipDeltaKind.Enter && Side != AnimationGroupDragSide.None)
					return false;

				return true;
			}
		}

		public static AnimationGroupMembershipDelta None(string groupId)
		{
			return new AnimationGroupMembershipDelta(groupId, AnimationGroupMembershipDeltaKind.Neutral, AnimationGroupDragSide.None);
		}

		public static AnimationGroupMembershipDelta Exit(string groupId)
		{
			return new AnimationGroupMembershipDelta(groupId, AnimationGroupMembershipDeltaKind.Exit, AnimationGroupDragSide.None);
		}

		public static AnimationGroupMembershipDelta Enter(string groupId, AnimationGroupDragSide side)
		{
			return new AnimationGroupMembershipDelta(groupId, AnimationGroupMembershipDeltaKind.Enter, side);
		}
	}

	/// <summary>
	/// Lower-level event observed while dragging an animation handle.
	/// </summary>
	public readonly struct AnimationGroupDragMembershipEvent
	{
		public readonly AnimationGroupDragMembershipEventKind Kind;
		public readonly string GroupId;
		public readonly AnimationGroupDragSide Side;

		private AnimationGroupDragMembershipEvent(AnimationGroupDragMembershipEventKind kind, string groupId, AnimationGroupDragSide side)
		{
			Kind = kind;
			GroupId = groupId;
			Side = side;
		}

		public static AnimationGroupDragMembershipEvent Enter(string groupId, AnimationGroupDragSide side)
		{
			return new AnimationGroupDragMembershipEvent(AnimationGroupDragMembershipEventKind.Enter, groupId, side);
		}

		public static AnimationGroupDragMembershipEvent Exit(string groupId, AnimationGroupDragSide side)
		{
			return new AnimationGroupDragMembershipEvent(AnimationGroupDragMembershipEventKind.Exit, groupId, side);
		}

		/// <summary>
		/// Both Enter and Exit events need a Left or Right side, unlike membership deltas, where
		/// only Enter has one. The default event that ForStartingGroup stores as LastEvent is
		/// therefore invalid.
		/// </summary>
		public bool IsValid
		{
			get
			{
				return !string.IsNullOrEmpty(GroupId)
				       && (Side == AnimationGroupDragSide.Left || Side == AnimationGroupDragSide.Right);
			}
		}
	}

	/// <summary>
	/// Immutable interim membership state for a drag session.
	/// This is intentionally not a controller and does not decide where animations go.
	/// </summary>
	public readonly struct AnimationGroupDragMembershipState
	{
		public readonly string StartingGroupId;
		public readonly bool StartingGroupExited;
		public readonly string EnteredGroupId;
		public readonly AnimationGroupDragSide EnteredSide;
		public readonly AnimationGroupDragMembershipEvent LastEvent;
		public readonly bool LastEventClearedEnteredGroup;

		private AnimationGroupDragMembershipState(
			string startingGroupId,
			bool startingGroupExited,
			string enteredGroupId,
			AnimationGroupDragSide enteredSide,
			AnimationGroupDragMembershipEvent lastEvent,
			bool lastEventClearedEnteredGroup)
		{
			StartingGroupId = startingGroupId;
			// The constructor normalises its input: an exit flag without a starting group is
			// dropped, and a side without an entered group becomes None. With* calls therefore
			// can't leave the state contradictory; for example, WithEnteredGroup(null, Left)
			// yields side None.
			StartingGroupExited = startingGroupExited && !string.IsNullOrEmpty(startingGroupId);
			EnteredGroupId = enteredGroupId;
			EnteredSide = string.IsNullOrEmpty(enteredGroupId) ? AnimationGroupDragSide.None : enteredSide;
			LastEvent = lastEvent;
			LastEventClearedEnteredGroup = lastEventClearedEnteredGroup;
		}

		public bool HasEnteredGroup
		{
			get { return !string.IsNullOrEmpty(EnteredGroupId); }
		}

		public bool HasDeltas
		{
			get { return StartingGroupExited || HasEnteredGroup; }
		}

		public bool HasCurrentGroup
		{
			get { return !string.IsNullOrEmpty(CurrentGroupId); }
		}

		/// <summary>
		/// An entered group wins. Otherwise the starting group counts until it is exited, after
		/// which the value is null, so a drag that left A and entered nothing has no current group.
		/// </summary>
		public string CurrentGroupId
		{
			get
			{
				if (HasEnteredGroup)
					return EnteredGroupId;

				return StartingGroupExited ? null : StartingGroupId;
			}
		}

		public static AnimationGroupDragMembershipState ForStartingGroup(string startingGroupId)
		{
			return new AnimationGroupDragMembershipState(
				startingGroupId,
				false,
				null,
				AnimationGroupDragSide.None,
				default,
				false);
		}

		/// <summary>
		/// Replays deltas in order over a fresh state. Invalid and Neutral deltas are ignored, an
		/// Exit counts only when it names the starting group, and each Enter replaces the previous
		/// one. For start A and [Exit A, Enter B Left, Exit C, Enter D Right], the result is A
		/// exited, D entered on Right, and current group D.
		/// </summary>
		public static AnimationGroupDragMembershipState FromDeltas(string startingGroupId, IReadOnlyList<AnimationGroupMembershipDelta> deltas)
		{
			var state = ForStartingGroup(startingGroupId);
			if (deltas == null)
				return state;

			for (var i = 0; i < deltas.Count; i++)
			{
				var delta = deltas[i];
				if (!delta.IsValid)
					continue;

				if (delta.Kind == AnimationGroupMembershipDeltaKind.Exit && delta.GroupId == startingGroupId)
				{
					state = state.WithStartingGroupExited(true);
				}
				else if (delta.Kind == AnimationGroupMembershipDeltaKind.Enter)
				{
					state = state.WithEnteredGroup(delta.GroupId, delta.Side);
				}
			}

			return state;
		}

		public IReadOnlyList<AnimationGroupMembershipDelta> ToDeltas()
		{
			var result = new List<AnimationGroupMembershipDelta>();
			// An Exit of the starting group is emitted if it was left or a different group was
			// entered. So start A with entry B gives [Exit A, Enter B] even when
			// StartingGroupExited is false, while re-entering A itself gives just [Enter A].
			// Feeding this output back into FromDeltas therefore sets StartingGroupExited whenever
			// the entered group differs, and LastEvent is not carried.
			if ((StartingGroupExited || (HasEnteredGroup && EnteredGroupId != StartingGroupId))
			    && !string.IsNullOrEmpty(StartingGroupId))
			{
				result.Add(AnimationGroupMembershipDelta.Exit(StartingGroupId));
			}

			if (!string.IsNullOrEmpty(EnteredGroupId))
				result.Add(AnimationGroupMembershipDelta.Enter(EnteredGroupId, EnteredSide));

			return result;
		}

		public AnimationGroupDragMembershipState WithStartingGroupExited(bool startingGroupExited)
		{
			return new AnimationGroupDragMembershipState(
				StartingGroupId,
				startingGroupExited,
				EnteredGroupId,
				EnteredSide,
				LastEvent,
				LastEventClearedEnteredGroup);
		}

		public AnimationGroupDragMembershipState WithEnteredGroup(string groupId, AnimationGroupDragSide side)
		{
			return new AnimationGroupDragMembershipState(
				StartingGroupId,
				StartingGroupExited,
				groupId,
				side,
				LastEvent,
				LastEventClearedEnteredGroup);
		}

		/// <summary>
		/// Clears only the entry; StartingGroupExited stays as it was, so CurrentGroupId falls back
		/// to the starting group or to null.
		/// </summary>
		public AnimationGroupDragMembershipState WithoutEnteredGroup()
		{
			return new AnimationGroupDragMembershipState(
				StartingGroupId,
				StartingGroupExited,
				null,
				AnimationGroupDragSide.None,
				LastEvent,
				LastEventClearedEnteredGroup);
		}

		public AnimationGroupDragMembershipState WithLastEvent(AnimationGroupDragMembershipEvent lastEvent, bool lastEventClearedEnteredGroup)
		{
			return new AnimationGroupDragMembershipState(
				StartingGroupId,
				StartingGroupExited,
				EnteredGroupId,
				EnteredSide,
				lastEvent,
				lastEventClearedEnteredGroup);
		}
	}
}
