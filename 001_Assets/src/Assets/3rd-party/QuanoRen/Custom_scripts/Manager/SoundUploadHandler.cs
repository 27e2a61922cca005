/*
 * Uploads a stage sound, either from a recorded clip or from a file on disk, and attaches it to
 * the current stage. The owning panel supplies three callbacks when it builds this handler: one
 * sets the panel state, one enables or disables buttons, and one receives the finished clip with a
 * stage UID. Both upload paths end in HandleUploadResult. On success it gets or creates a sound
 * asset, sets it as the current stage's sound, and fetches the audio clip. The recording flag is
 * cleared when that fetch returns or when the upload fails.
 */
using System;
using System.IO;
using QuanoRen.Analytics;
using QuanoRen.Core.Data;
using QuanoRen.Extensions;
using QuanoRen.Plugins;
using QuanoRen.UI;
using UnityEngine;

namespace QuanoRen
{
    public class SoundUploadHandler
    {
        private readonly Action<SoundPanelController.State> _setState;
        private readonly Action<bool> _setButtonsEnabled;
        private readonly Action<AudioClip, string> _onSoundReady;

        /// <summary>
        /// UploadFromRecording sets this flag at its start, and HandleUploadResult clears it.
        /// </summary>
        private bool _recordingUploading;
        public bool IsRecordingUploading => _recordingUploading;

        public SoundUploadHandler(
            Action<SoundPanelController.State> setState,
            Action<bool> setButtonsEnabled,
            Action<AudioClip, string> onSoundReady
        )
        {
            _setState = setState;
            _setButtonsEnabled = setButtonsEnabled;
            _onSoundReady = onSoundReady;
        }

        public void UploadFromRecording(AudioClip clip)
        {
            _recordingUploading = true;
            if (clip != null)
            {
                // The clip is encoded as WAV bytes and given a new GUID file name, so each
                // recording uploads under its own name.
                byte[] rawData = clip.ToWav();
                string fileName = $"{Guid.NewGuid()}.wav";

                ServerManager.Instance.UploadSoundForJig(
                    DataManager.JigMetaData.Id,
                    string.Empty,
                    rawData,
                    fileName,
                    result => HandleUploadResult(result)
                );

                UnityEngine.Object.Destroy(clip);

                JigAnalytics.LogSoundRecorded(clip.length);
            }
            else
            {
                _setState(SoundPanelController.State.Error);
            }

            // This runs on both branches and switches the audio session back to playback.
            AudioSessionSetter.SetAudioSession(AudioSessionCategory.Playback);
        }

        public void UploadFromFile(string path, bool debugBadUrl = false)
        {
            // A path that does not exist is ignored without any upload or state change.
            if (File.Exists(path))
            {
                JigAnalytics.LogOwnSoundLoaded(Path.GetFileNameWithoutExtension(path), Path.GetExtension(path));
                byte[] rawData = File.ReadAllBytes(path);
                var fileAssetName = Path.GetFileName(path).ToLower();
                ServerManager.Instance.UploadSoundForJig(
                    DataManager.Instance.JigData.JigMetaData.Id,
                    string.Empty,
                    rawData,
                    fileAssetName,
                    result => HandleUploadResult(result, debugBadUrl)
                );
            }
        }

        private void HandleUploadResult(ServerIOWorkshop.PipelineResult result, bool debugBadUrl = false)
        {
            if (result.IsSuccess)
            {
                // When debugBadUrl is set, a fixed string replaces the URL. Otherwise the URL
                // comes from the first file of intent type "jig-sound", or is null if there is
                // none.
                var fileIdUrl = debugBadUrl ? "blabla" : result.GetFirstFileForIntentType("jig-sound")?.fileUrl;
                // With no language tag, the asset is keyed by the default language index; with a
                // tag, it is keyed by that tag.
                JigAsset soundAsset = result.LanguageTag.IsNullOrEmpty()
                    ? DataManager.Instance.JigData.JigAssets.GetOrCreateSoundAsset(fileIdUrl, DataManager.JigMetaData.DefaultLanguageIndex, result.AssetFileId)
                    : DataManager.Instance.JigData.JigAssets.GetOrCreateSoundAsset(fileIdUrl, result.LanguageTag, result.AssetFileId);

                var stageData = StageManager.Instance.CurrentStage;
                // The UID is captured now, so _onSoundReady receives the stage the sound was
                // attached to even if the current stage changes before the fetch returns.
                string expectedStageUID = stageData.UID;
                stageData.StageSound = new JigSoundAsset(soundAsset.UID);

                _setState(SoundPanelController.State.SoundSet);
                _setButtonsEnabled(false);

                SoundManager.Instance.FetchAudioClip(stageData.StageSound?.GetUrl(), (clip) =>
                {
                    // The flag clears whether or not a clip arrives. A null clip reports Error
                    // instead of calling _onSoundReady.
                    _recordingUploading = false;
                    if (clip != null)
                    {
                        _onSoundReady?.Invoke(clip, expectedStageUID);
                    }
                    else
                    {
                        _setState(SoundPanelController.State.Error);
                    }
                });
            }
            else
            {
                // A failed upload clears the flag and reports Error without touching the stage.
                _recordingUploading = false;
                _setState(SoundPanelController.State.Error);
            }
        }
    }
}
