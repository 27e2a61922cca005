using System;

// How heavy the open jig is to show (triangles and sub-objects), and what Movo's optimisation would gain.
public class JigPerformance
{
    public enum Performance
    {
        GREEN,
        ORANGE,
        RED
    }

    public const int TRIANGLES_ORANGE = 500000;
    public const int TRIANGLES_RED = 1000000;
    public const int SUB_OBJECTS_ORANGE = 500;
    public const int SUB_OBJECTS_RED = 1000;

    public float PerformanceBoostGreenThreshold = 20f;

    public int Triangles { get; private set; }
    public int SubObjects { get; private set; }
    public Performance CurrentPerformance { get; private set; } = Performance.GREEN;
    public float MovoPerformanceBoost { get; private set; }

    public event Action<bool> ToggleMovoOptimizationPanel;
    public event Action<bool> ToggleMovoJigSettingsPanel;
    public event Action<float> OnMovoPerformanceBoostCalculated;
    public event Action<int> OnTriangleCountChanged;
    public event Action<int> OnSubObjectCountChanged;
    public event Action<Performance> OnPerformanceChanged;

    public static Performance Rate(int triangles, int subObjects)
    {
        if (triangles >= TRIANGLES_RED || subObjects >= SUB_OBJECTS_RED) return Performance.RED;
        if (triangles >= TRIANGLES_ORANGE || subObjects >= SUB_OBJECTS_ORANGE) return Performance.ORANGE;
        return Performance.GREEN;
    }

    // Counts the open jig again and tells the panels.
    public void UpdatePerformanceInformation()
    {
        var modelData = DataManager.JigModelData;
        Triangles = modelData.TriangleCount;
        SubObjects = modelData.GetSubmeshCount(false);
        CurrentPerformance = Rate(Triangles, SubObjects);
        OnTriangleCountChanged?.Invoke(Triangles);
        OnSubObjectCountChanged?.Invoke(SubObjects);
        OnPerformanceChanged?.Invoke(CurrentPerformance);
    }

    // The share of sub-objects Movo merges away, in percent.
    public float CalculateMovoPerformanceBoost(int subObjectsBefore, int subObjectsAfter)
    {
        MovoPerformanceBoost = subObjectsBefore > 0 && subObjectsAfter < subObjectsBefore
            ? (subObjectsBefore - subObjectsAfter) * 100f / subObjectsBefore
            : 0f;
        OnMovoPerformanceBoostCalculated?.Invoke(MovoPerformanceBoost);
        return MovoPerformanceBoost;
    }

    public void EnableMovo()
    {
        SetMovo(true);
    }

    public void DisableMovo()
    {
        SetMovo(false);
    }

    private void SetMovo(bool enabled)
    {
        DataManager.JigMetaData.MovoEnabled = enabled;
        ToggleMovoOptimizationPanel?.Invoke(enabled);
        ToggleMovoJigSettingsPanel?.Invoke(enabled);
    }
}
