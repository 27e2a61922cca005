using System;
using QuanoRen;
using UnityEngine;
using UnityEngine.Video;

// The demo build's pieces: features it turns off, and the Socks product's panel, video and wait list.
public class DemoManager : JigSingleton<DemoManager>
{
    // What the app's configuration says of the Socks panel.
    [Serializable]
    public class SocksConfig
    {
        public bool GoodMorning;
        public bool EnableStartupPanel;
    }

    [SerializeField] private SocksConfig _socksData;
    [SerializeField] private GameObject _socksPanel;
    [SerializeField] private VideoPlayer _socksVideoPlayer;

    public SocksConfig SocksData { get => _socksData; set => _socksData = value; }

    public static void ShowFeatureDisabledPopup()
    {
        AlertManager.ShowNativeAlert("Not available", "This feature is turned off in the demo.");
    }

    public void ShowSocksPanel(string origin)
    {
        Debug.Log("Socks panel opened from " + origin);
        _socksPanel.SetActive(true);
    }

    public void JoinSocksWaitList()
    {
        AccountManager.Instance.UpsertUserAttributesJoinedSocksWaitlist();
    }

    public void PlaySocksVideo()
    {
        _socksVideoPlayer.Play();
    }

    public void StopSocksVideo()
    {
        _socksVideoPlayer.Stop();
    }
}
