// The transform a gizmo edits.
public enum GizmoType
{
    Position,
    Rotation,
    Scale
}
