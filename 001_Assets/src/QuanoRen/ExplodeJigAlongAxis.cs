using UnityEngine;

namespace QuanoRen
{
    // Parts spread along one axis, each as far as its place along that axis from the centre.
    public class ExplodeJigAlongAxis : ExplodeEffect
    {
        private readonly Vector3 _axis;

        public ExplodeJigAlongAxis(JigElement root, Vector3 axis) : base(root)
        {
            _axis = axis.sqrMagnitude > 1e-8f ? axis.normalized : Vector3.up;
        }

        protected override Vector3 GetOffset(Vector3 rest, Vector3 centre, int partIndex)
        {
            float along = Vector3.Dot(rest - centre, _axis);
            if (Mathf.Abs(along) < 1e-4f)
            {
                along = partIndex - (PartCount - 1) * 0.5f;
            }
            return _axis * Mathf.Sign(along) * Mathf.Max(Mathf.Abs(along), 0.1f);
        }
    }
}
