// Replacement for the UAS gizmo asset's namespace, which the multi-select pivot imports: the space its handles work in.
namespace UASGizmo
{
    public enum GizmoSpace { Global, Local }
}
