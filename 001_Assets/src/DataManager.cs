// The open jig's data.
public class DataManager : JigSingleton<DataManager>
{
    public JigData JigData { get; set; } = new JigData();

    public static JigModelData JigModelData => Instance.JigData.JigModelData;
}
