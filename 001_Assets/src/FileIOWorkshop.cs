using System;
using System.Collections;
using System.Threading.Tasks;
using Newtonsoft.Json;

// The workshop's file work: parsing off the main thread and reading a jig's data into the DataManager.
public static class FileIOWorkshop
{
    public static Task<T> ParseAsync<T>(string text, Func<string, T> parse)
    {
        return Task.Run(() => parse(text));
    }

    // Reads the jig's JSON into the open jig's data, then calls back.
    public static IEnumerator LoadJigData(string jigJson, Action onJigLoaded, JigOrigin origin)
    {
        var parsing = ParseAsync(jigJson, JsonConvert.DeserializeObject<JigData>);
        while (!parsing.IsCompleted)
        {
            yield return null;
        }

        var jigData = parsing.Result;
        jigData.JigMetaData ??= DataManager.Instance.JigData.JigMetaData;
        DataManager.Instance.JigData = jigData;
        onJigLoaded?.Invoke();
    }
}
