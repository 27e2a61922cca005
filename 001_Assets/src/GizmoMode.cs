// Whether the gizmo moves the object or only its pivot.
public enum GizmoMode
{
    Object,
    Pivot
}
