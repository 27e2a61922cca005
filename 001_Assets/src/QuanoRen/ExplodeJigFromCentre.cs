using UnityEngine;

namespace QuanoRen
{
    // Parts fly out from the model's centre, each along the line from the centre to it.
    public class ExplodeJigFromCentre : ExplodeEffect
    {
        public ExplodeJigFromCentre(JigElement root) : base(root)
        {
        }

        protected override Vector3 GetOffset(Vector3 rest, Vector3 centre, int partIndex)
        {
            Vector3 away = rest - centre;
            return away.sqrMagnitude > 1e-8f ? away.normalized : Vector3.zero;
        }
    }
}
