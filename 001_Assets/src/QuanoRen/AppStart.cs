using System;
using QuanoRen.Analytics;
using QuanoRen.Core;
using QuanoRen.Core.Behaviours;
using QuanoRen.Core.Sharing;
using QuanoRen.Notification;
using QuanoRen.UI;
using QuanoRen.UIToolkit;
using UnityEngine;
using Object = UnityEngine.Object;

namespace QuanoRen
{
    // The app's first scene: the managers the rest reaches by Instance, UIController with its main canvas and
    // UIManager with its document. Their own Awake and Start do the rest.
    public static class AppStart
    {
        static readonly Type[] SceneObjects =
        {
            typeof(GameManager), typeof(DataManager), typeof(ServerManager), typeof(AccountManager),
            typeof(LinkManager), typeof(SegmentManager), typeof(AnalyticsManager), typeof(AppVersionCheckManager),
            typeof(PullNotificationManager), typeof(SettingsManager), typeof(StageManager), typeof(ElementManager),
            typeof(SelectionManager), typeof(HistoryManager), typeof(GizmoManager), typeof(GroupManager),
            typeof(MaterialManager), typeof(TextureManager), typeof(TextureManagerWorkshop), typeof(SoundManager),
            typeof(VideoManager), typeof(ViewpointManager), typeof(ToolManager), typeof(InputManager),
            typeof(BehaviourManager), typeof(ARManager), typeof(AlertManager), typeof(FontManager),
            typeof(HintManager), typeof(DemoManager), typeof(AppActionManager), typeof(UIController), typeof(UIManager),
        };

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void LoadFirstScene()
        {
            foreach (Type type in SceneObjects)
            {
                if (Object.FindObjectOfType(type) == null)
                {
                    new GameObject(type.Name, type);
                }
            }
        }
    }
}
