using UnityEngine;

[CreateAssetMenu(fileName = "Tween Curve", menuName = "QuanoRen/Scriptable Objects/Curve")]
public class TweenCurveScriptableObject : ScriptableObject
{
  [SerializeField] private AnimationCurve _curve;
  public AnimationCurve Curve => _curve;
}
