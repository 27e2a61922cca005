using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

namespace QuanoRen.UI
{
    /// <summary>
    /// Narrates steps' instructions: asks the server for a voice-over of a step's text, downloads it
    /// and hands the clip to the sound panel, reporting its state as it goes.
    /// </summary>
    public class AISoundGenerator
    {
        private readonly Action<SoundPanelController.State> _setState;
        private readonly Action<AudioClip, string> _onClipReady;
        private readonly Action<SoundPanelPopup.State, Action, Action> _showPopup;

        public AISoundGenerator(Action<SoundPanelController.State> setState, Action<AudioClip, string> onClipReady,
            Action<SoundPanelPopup.State, Action, Action> showPopup)
        {
            _setState = setState;
            _onClipReady = onClipReady;
            _showPopup = showPopup;
        }

        public void GenerateAudioForCurrentStage()
        {
            var stage = JigSingleton<StageManager>.Instance.CurrentStage;
            if (stage.HasSound)
            {
                _showPopup(SoundPanelPopup.State.ExistingAudio, () => Generate(stage), null);
                return;
            }

            Generate(stage);
        }

        public void GenerateAudioForAllStages()
        {
            foreach (var stage in JigSingleton<StageManager>.Instance.Stages)
            {
                Generate(stage);
            }
        }

        private void Generate(StageData stage)
        {
            if (string.IsNullOrEmpty(stage.StageInstructions))
            {
                _setState(SoundPanelController.State.Error);
                return;
            }

            _setState(SoundPanelController.State.Recording);
            JigSingleton<ServerIOWorkshop>.Instance.RequestAINarration(stage.StageInstructions, (success, response) =>
            {
                if (!success || response == null)
                {
                    _setState(SoundPanelController.State.Error);
                    return;
                }

                JigSingleton<ServerIOWorkshop>.Instance.StartCoroutine(CRDownload(response.Url, stage.UID));
            });
        }

        private IEnumerator CRDownload(string url, string stageUID)
        {
            using var request = UnityWebRequestMultimedia.GetAudioClip(url, AudioType.MPEG);
            yield return request.SendWebRequest();
            if (request.result != UnityWebRequest.Result.Success)
            {
                _setState(SoundPanelController.State.Error);
                yield break;
            }

            _onClipReady(DownloadHandlerAudioClip.GetContent(request), stageUID);
            _setState(SoundPanelController.State.SoundSet);
        }
    }
}
