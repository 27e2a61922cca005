using DG.Tweening;
using QuanoRen;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
///   Base class for all material property cell controllers. This class is responsible for updating
///   the UI of the cell based on the current state of the material property. This class should be extended
///   for each specific material property type.
/// </summary>
public abstract class MaterialPropertyCellController : MonoBehaviour
{
  [SerializeField] protected TextMeshProUGUI _descriptionLabel;

  public abstract void Init(MaterialPropertyControl control);
  protected abstract void AddListeners();
  public abstract void Cleanup();

  protected virtual void Update()
  {
  }

  public void SetDescription(string text)
  {
    _descriptionLabel.text = text;
  }

  public virtual void SetStateEnabled(bool includeLabel = true)
  {
    if (includeLabel)
    {
      // Text color to 3A4662
      _descriptionLabel.color = JigUtilities.HexToColor("3A4662") ?? Color.black;
    }
  }

  public virtual void SetStateDisabled(bool includeLabel = true)
  {
    if (includeLabel)
    {
      _descriptionLabel.color = JigUtilities.HexToColor("CACDD5") ?? Color.black;
    }
  }
}
