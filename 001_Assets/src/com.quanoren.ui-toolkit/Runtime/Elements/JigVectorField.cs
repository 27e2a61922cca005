/*
 * A UI Toolkit element that builds three text inputs labelled X, Y and Z. It forwards each input's
 * value change as an (axis index, text) event and each edit end as one parameterless event. While
 * an axis has focus, pressing Up or Down changes its parsed number by a step. A scheduled item
 * then keeps nudging after 500 ms, every 100 ms, until the key is released, focus leaves or the
 * key is no longer held. The key handlers share _heldArrow and _arrowRepeat, and StopArrowRepeat
 * resets both.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace QuanoRen.UIToolkit
{
    /// <summary>
    /// Three labelled inputs for editing a vector (X, Y, Z).
    /// While an axis is focused, Up/Down arrows nudge its value and shift+arrows nudge by a separate step.
    /// </summary>
    [UxmlElement]
    public partial class JigVectorField : VisualElement
    {
        const string USS_BASE = "jig-vector-field";
        const string USS_AXIS = "jig-vector-field__axis";
        const string USS_AXIS_SPACED = "jig-vector-field__axis--spaced";
        const string USS_HIGHLIGHTED = "jig-vector-field--highlighted";

        static readonly string[] AxisNames = { "X", "Y", "Z" };

        const long ARROW_REPEAT_DELAY_MS = 500;
        const long ARROW_REPEAT_INTERVAL_MS = 100;

        [UxmlAttribute]
        public float ArrowStep { get; set; }

        [UxmlAttribute]
        public float ShiftArrowStep { get; set; }

        public event Action<int, string> AxisChanged;
        public event Action EditEnded;

        readonly JigTextField[] _fields = new JigTextField[3];
        IVisualElementScheduledItem _clearHighlight;

        // Arrow-key nudge repeat: keyboard auto-repeat timing is unreliable, so we schedule our own.
        IVisualElementScheduledItem _arrowRepeat;
        KeyCode _heldArrow;

        public JigVectorField()
        {
            AddToClassList(USS_BASE);

            for (int i = 0; i < _fields.Length; i++)
            {
                // Each lambda captures this per-iteration copy, because the C# for-loop variable
                // is shared and every handler would see its final value of 3.
                int axis = i;

                JigTextField field = new JigTextField
                {
                    ShowProperty = true,
                    PropertyText = AxisNames[i],
                    EndEditOnSubmit = true,
                    ValidateInput = JigTextField.DecimalInput,
                };
                field.AddToClassList(USS_AXIS);
                // Only the Y and Z inputs get the spacing class.
                field.EnableInClassList(USS_AXIS_SPACED, i > 0);
                field.OnValueChanged += value => AxisChanged?.Invoke(axis, value);
                field.OnEditEnded += () => EditEnded?.Invoke();
                // Registering in the trickle-down phase lets this element see the arrow keys
                // before the text field itself handles them.
                field.RegisterCallback<KeyDownEvent>(evt => OnAxisKeyDown(field, evt), TrickleDown.TrickleDown);
                field.RegisterCallback<KeyUpEvent>(OnAxisKeyUp, TrickleDown.TrickleDown);

                _fields[i] = field;
                Add(field);
            }
        }

        public void SetValuesWithoutNotify(string x, string y, string z)
        {
            SetAxisWithoutNotify(0, x);
            SetAxisWithoutNotify(1, y);
            SetAxisWithoutNotify(2, z);
        }

        void SetAxisWithoutNotify(int axis, string value)
        {
            JigTextField field = _fields[axis];
            // The focused axis is skipped so that outside updates do not overwrite text the user
            // is typing.
            if (field.State == TextFieldState.Focused) return;
            if (field.Value != value) field.SetValueWithoutNotify(value);
        }

        void OnAxisKeyDown(JigTextField field, KeyDownEvent evt)
        {
            // An ArrowStep of zero or less turns nudging off, even with shift held, and the arrow
            // keys pass through to the text field.
            if (ArrowStep <= 0) return;
            if (evt.keyCode != KeyCode.UpArrow && evt.keyCode != KeyCode.DownArrow) return;

            evt.StopPropagation();

            if (evt.keyCode == _heldArrow) return; // a repeat — the scheduler is driving it
            _heldArrow = evt.keyCode;
            NudgeAxis(field, evt.shiftKey);

            // Any earlier schedule is paused before it is replaced, so only one repeat ever runs,
            // for example when switching from Up to Down.
            _arrowRepeat?.Pause();
            _arrowRepeat = schedule
                .Execute(() => RepeatNudge(field))
                .StartingIn(ARROW_REPEAT_DELAY_MS)
                .Every(ARROW_REPEAT_INTERVAL_MS);
        }

        void OnAxisKeyUp(KeyUpEvent evt)
        {
            // Releasing some other key, such as shift, leaves the repeat running, because each
            // tick reads shift again.
            if (evt.keyCode == _heldArrow) StopArrowRepeat();
        }

        void RepeatNudge(JigTextField field)
        {
            // Repeats arrive up to a frame late, so re-poll real input instead of trusting key events.
            if (field.State != TextFieldState.Focused || !Input.GetKey(_heldArrow))
            {
                StopArrowRepeat();
                return;
            }

            bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            NudgeAxis(field, shift);
        }

        void StopArrowRepeat()
        {
            _arrowRepeat?.Pause();
            _arrowRepeat = null;
            // Resetting to None makes the next press of the same arrow count as a fresh press
            // instead of a repeat.
            _heldArrow = KeyCode.None;
        }

        void NudgeAxis(JigTextField field, bool shift)
        {
            // Trailing percent and degree signs are removed so values shown with units still
            // parse. Unparseable text leaves the field unchanged.
            string raw = field.Value.Trim().TrimEnd('%', '°');
            if (!StringExtensions.TryParseFloatInput(raw, out float value)) return;

            float step = shift ? ShiftArrowStep : ArrowStep;
            // The direction comes from _heldArrow, so it must be set first. For example, "1.5"
            // with step 0.25 and Up gives "1.75", and "0.####" keeps at most four decimals.
            field.Value = (value + (_heldArrow == KeyCode.UpArrow ? step : -step)).ToString("0.####");
        }

        /// <summary>
        /// Calling this again restarts the timer, so the class is cleared after the latest call.
        /// For example, 0.25 seconds becomes 250 ms.
        /// </summary>
        public void Highlight(float durationSeconds)
        {
            AddToClassList(USS_HIGHLIGHTED);

            _clearHighlight?.Pause();
            _clearHighlight = schedule.Execute(() => RemoveFromClassList(USS_HIGHLIGHTED))
                .StartingIn((long)Mathf.RoundToInt(durationSeconds * 1000));
        }
    }
}
