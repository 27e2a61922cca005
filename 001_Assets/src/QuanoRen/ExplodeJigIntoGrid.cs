using UnityEngine;

namespace QuanoRen
{
    // Parts are laid out on a square grid round the centre, flat on the ground plane (or upright when vertical).
    public class ExplodeJigIntoGrid : ExplodeEffect
    {
        private readonly bool _vertical;

        public ExplodeJigIntoGrid(JigElement root, bool vertical) : base(root)
        {
            _vertical = vertical;
        }

        protected override Vector3 GetOffset(Vector3 rest, Vector3 centre, int partIndex)
        {
            int columns = Mathf.Max(1, Mathf.CeilToInt(Mathf.Sqrt(PartCount)));
            float column = partIndex % columns - (columns - 1) * 0.5f;
            float row = partIndex / columns - (columns - 1) * 0.5f;
            Vector3 cell = _vertical ? new Vector3(column, -row, 0f) : new Vector3(column, 0f, -row);
            // From the part's place to its cell, per unit of value.
            return cell - (rest - centre);
        }
    }
}
