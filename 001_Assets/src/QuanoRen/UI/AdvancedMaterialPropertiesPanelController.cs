using UnityEngine;

namespace QuanoRen.UI
{
    /// <summary>The advanced material settings under the material panel, locked behind a plan's feature gate.</summary>
    public class AdvancedMaterialPropertiesPanelController : MonoBehaviour
    {
        [SerializeField] private GameObject _featureGate;

        public bool IsGated => _featureGate.activeSelf;

        public void ToggleFeatureGate(bool isGated)
        {
            _featureGate.SetActive(isGated);
        }
    }
}
