using System;
using UnityEngine;

// How the jig's scene is shown: background, playback and the viewer's controls.
[Serializable]
public class JigSceneData
{
    public Color BackgroundColor = Color.white;
    public JigPlaybackData PlaybackData = new JigPlaybackData();
    public JigUISettings UISettings = new JigUISettings();

    [Serializable]
    public class JigPlaybackData
    {
        public bool AllowJigViewExplode = true;
    }

    [Serializable]
    public class JigUISettings
    {
        public bool StepControlsHidden;
        public bool ActionEffectEnabled = true;
    }
}
