using UnityEngine;

namespace QuanoRen
{
    // Parts spread out from the centre sideways only, so none goes below the model.
    public class ExplodeJigNoFall : ExplodeEffect
    {
        public ExplodeJigNoFall(JigElement root) : base(root)
        {
        }

        protected override Vector3 GetOffset(Vector3 rest, Vector3 centre, int partIndex)
        {
            Vector3 away = rest - centre;
            away.y = Mathf.Max(0f, away.y);
            return away.sqrMagnitude > 1e-8f ? away.normalized : Vector3.zero;
        }
    }
}
