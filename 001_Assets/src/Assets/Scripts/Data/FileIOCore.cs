/*
 * Reads and writes Jigs, their assets and the model library, both on the device under
 * Application.persistentDataPath and from bundled Unity Resources. Most folder properties build
 * per-user paths from JigUserId and create their directory on every read. Each Jig keeps its files
 * in a subfolder named by its id, e.g. jigs/<user>/<id>/<id>.jig. LoadJigFromFile picks a source
 * and hands the text to FileIOWorkshop.LoadJigData. LoadSerializedJigData runs LoadModels,
 * LoadTextures and optionally DownoadJigAssetsToDevice in that order, each waiting on completion
 * flags. State is shared through static fields and the DataManager, ServerManager and GameManager
 * singletons, and GameManager hosts most of the coroutines.
 */
using Boomlagoon.JSON;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DG.Tweening;
using QuanoRen;
using QuanoRen.Core;
using QuanoRen.Core.Data;
using QuanoRen.Library;
using QuanoRen.UI;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using Debug = UnityEngine.Debug;
using SimpleJSON = Boomlagoon.JSON;

/// <summary>
/// All members are static, so the flags and paths below are shared by every caller in the process.
/// </summary>
public class FileIOCore
{
    /// <summary>
    /// Selects the extension that MakeLocalJigFilePath appends: JigFile gives .jig, JsonResource
    /// .json, Backup .backup and MetadataFile .meta. All four share the same &lt;id&gt;/&lt;id&gt;
    /// stem.
    /// </summary>
    public enum JigFileType {
        JigFile,
        Backup,
        MetadataFile,
        JsonResource
    }
    
    /// <summary>
    /// Desktop-only folders resolved from Application.dataPath. The PC paths go one level up from
    /// the player's data folder. The Mac paths go two levels up so they sit beside the app bundle,
    /// e.g. a dataPath of /Apps/Jig.app/Contents gives /Apps/VRY/.
    /// </summary>
    public static string JigVryFolderPC = Application.dataPath + "/../VRY/";
    public static string JigVryFolderMac = Application.dataPath + "/../../VRY/";
    public static string JigModelsFolderPC = Application.dataPath + "/../Models/";
    public static string JigModelsFolderMac = Application.dataPath + "/../../Models/";
    public static string JigTexturesFolderPC = Application.dataPath+ "/../Models/Textures/";
    public static string JigTexturesFolderMac = Application.dataPath+ "/../../Models/Textures/";
    public static string JigThumbnailsFolderPc = Application.dataPath + "/../Models/Thumbnails/";
    public static string JigThumbnailsFolderMac = Application.dataPath + "/../../Models/Thumbnails/";

    /// <summary>
    /// Backing paths for the root folders. The public properties below add a directory-creation
    /// check each time they are read.
    /// </summary>
    private static readonly string _localRootJigFolder = Path.Combine(Application.persistentDataPath, "jigs/");
    private static readonly string _localRootLibrayModelsFolder = Path.Combine(Application.persistentDataPath, "libraryModels");
    /// <summary>
    /// Evaluated once when the class's static fields are initialized, so this prefix does not
    /// follow later changes to IsOfflineDemo. When it is set, every Resources path below starts
    /// with OfflineDemo/, e.g. OfflineDemo/jigs/&lt;id&gt;/&lt;id&gt;.
    /// </summary>
    private static readonly string _ressourcesUrlBase = JigSingleton<ServerManager>.Instance.IsOfflineDemo ? "OfflineDemo/" : string.Empty;

    // A flag to be used by other operations to determine when a Jig has been explicitly loaded from a file.
    public static bool LoadingJigFromFile = false;

    // A flag to track whether an attempt was made to save a Jig to the device and the save failed.
    public static bool SavingJigToDeviceFailed = false;

    // Set to a language code (e.g., "en", "es") for the demo of a language-specific Jigs.
    public static string ResourceJigLanguage { get; set; }

    /// <summary>
    /// Manually runs a full garbage collection when the total managed memory allocated
    /// by the application has reached a threshold, as a protection against out-of-memory (OOM)
    /// issues on devices with constrained memory (e.g., Vision Pro). Runs synchronously on
    /// the calling thread, so there may be a moment of stutter.
    ///
    /// Triggered after operations that can spike managed memory in a short span — e.g.,
    /// large data transfers like parsing a Jig JSON. Without eager collection, memory builds
    /// up while the user interacts with the Jig (which triggers incremental GCs), and the
    /// next load can hit jetsam before a pause-window collection has a chance to run.
    /// </summary>
    protected const int LARGE_JIG_JSON_GC_THRESHOLD_CHARS = 50 * 1024 * 1024;
    /// <summary>
    /// 512 MiB (536,870,912 bytes) of managed heap as reported by GC.GetTotalMemory. Below that,
    /// CollectIfLargeLoad returns without collecting.
    /// </summary>
    protected const long LARGE_LOAD_GC_THRESHOLD_BYTES = 512L * 1024 * 1024;

    /// <summary>
    /// GC.GetTotalMemory(false) returns the current estimate without forcing a collection first, so
    /// the check itself is cheap. The full blocking GC.Collect runs only when the estimate reaches
    /// the threshold. LoadSerializedJigData calls this only for Jigs that have stages.
    /// </summary>
    protected static void CollectIfLargeLoad() {
        if (GC.GetTotalMemory(false) < LARGE_LOAD_GC_THRESHOLD_BYTES) return;
        GC.Collect();
    }

    /// <summary>
    /// "Jigs" data folder on device.
    /// </summary>
    public static string LocalRootJigFolder {
        // The check runs on every read rather than once, so a folder removed while the app runs is
        // recreated before the path is returned.
        get {
            if (!Directory.Exists(_localRootJigFolder)) {
                Directory.CreateDirectory(_localRootJigFolder);
            }
            return _localRootJigFolder;
        }
    }

    /// <summary>
    /// "Model library" data folder on device.
    /// </summary>
    public static string LocalRootLibraryModelsFolder {
        get {
            if (!Directory.Exists(_localRootLibrayModelsFolder)) {
                Directory.CreateDirectory(_localRootLibrayModelsFolder);
            }
            return _localRootLibrayModelsFolder;
        }
    }

    /// <summary>
    /// User Jigs data folder on device.
    /// </summary>
    public static string LocalJigFolder {
        get
        {
            // Only an empty JigUserId maps to the shared Unknown folder; any other id gets its own
            // subfolder, e.g. user 42 gives <persistent>/jigs/42. The id is read on each access,
            // so the path follows account changes.
            string localJigFolder = Path.Combine(LocalRootJigFolder, JigSingleton<AccountManager>.Instance.JigUserId == string.Empty ? "Unknown" : JigSingleton<AccountManager>.Instance.JigUserId);
            if (!Directory.Exists(localJigFolder))
            {
                Directory.CreateDirectory(localJigFolder);
            }
            return localJigFolder;
        }
    }

    /// <summary>
    /// User Model Library data folder on device.
    /// </summary>
    public static string LocalLibraryModelsFolder {
        get
        {
            // Uses the same per-user layout as LocalJigFolder, rooted at libraryModels:
            // <persistent>/libraryModels/<user or Unknown>.
            string userLibraryFolder = Path.Combine(LocalRootLibraryModelsFolder, JigSingleton<AccountManager>.Instance.JigUserId == string.Empty ? "Unknown" : JigSingleton<AccountManager>.Instance.JigUserId);
            if (!Directory.Exists(userLibraryFolder))
            {
                Directory.CreateDirectory(userLibraryFolder);
            }
            return userLibraryFolder;
        }
    }

    public static string CommonUserDataFolder {
        get {
            // Shared across accounts at <persistent>/UserData/Common. Unlike LocalUserDataFolder,
            // this path does not depend on JigUserId.
            string commonUserDataFolder = Path.Combine(Application.persistentDataPath, "UserData", "Common");
            if (!System.IO.Directory.Exists(commonUserDataFolder)) {
                System.IO.Directory.CreateDirectory(commonUserDataFolder);
            }

            return commonUserDataFolder;
        }
    }

    /// <summary>
    /// The folder contaning saved, reusable styles.
    /// </summary>
    public static string CommonStyleFolder {
        get {
            // Styles saved here are visible to every account on the device; per-user styles go
            // under LocalUserStyleFolder.
            string styleFolder = Path.Combine(CommonUserDataFolder, "Styles");
            if (!Directory.Exists(styleFolder)) {
                Directory.CreateDirectory(styleFolder);
            }

            return styleFolder;
        }
    }

    public static string LocalUserDataFolder {
        get {
            // Per-account data folder <persistent>/UserData/<user>, with the same fallback from an
            // empty id to Unknown as LocalJigFolder.
            string localUserDataFolder = Path.Combine(Application.persistentDataPath, "UserData", JigSingleton<AccountManager>.Instance.JigUserId == string.Empty ? "Unknown" : JigSingleton<AccountManager>.Instance.JigUserId);
            if (!Directory.Exists(localUserDataFolder)) {
                Directory.CreateDirectory(localUserDataFolder);
            }

            return localUserDataFolder;
        }
    }

    /// <summary>
    /// The user's folder containing saved, reusable styles.
    /// </summary>
    public static string LocalUserStyleFolder {
        get {
            string styleFolder = Path.Combine(LocalUserDataFolder, "Styles");
            if (!Directory.Exists(styleFolder)) {
                Directory.CreateDirectory(styleFolder);
            }

            return styleFolder;
        }
    }

    /// <summary>
    /// Desktop players and the Editor get the external Models folder, created on demand. Every
    /// other platform gets string.Empty and nothing is created.
    /// </summary>
    public static string ModelsFolder() {
        if (Application.platform == RuntimePlatform.OSXPlayer || Application.platform == RuntimePlatform.OSXEditor) {
            if (!Directory.Exists(JigModelsFolderMac)) {
                Directory.CreateDirectory(JigModelsFolderMac);
            }
            return JigModelsFolderMac;
        } else if (Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsEditor) {
            if (!Directory.Exists(JigModelsFolderPC)) {
                Directory.CreateDirectory(JigModelsFolderPC);
            }
            return JigModelsFolderPC;
        } else {
            return string.Empty;
        }
    }

    /// <summary>
    /// Uses the same platform rule as ModelsFolder. The test-file helpers append test.json
    /// directly, so on other platforms they use the bare relative name test.json.
    /// </summary>
    public static string JigDirectory() {
        if (Application.platform == RuntimePlatform.OSXPlayer || Application.platform == RuntimePlatform.OSXEditor) {
            if (!Directory.Exists(JigVryFolderMac)) {
                Directory.CreateDirectory(JigVryFolderMac);
            }
            return JigVryFolderMac;
        } else if (Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsEditor) {
            if (!Directory.Exists(JigVryFolderPC)) {
                Directory.CreateDirectory(JigVryFolderPC);
            }
            return JigVryFolderPC;
        } else {
            return string.Empty;
        }
    }

    /// <summary>
    /// Uses the same platform selection as ModelsFolder, for the Models/Textures subfolder.
    /// </summary>
    public static string TexturesFolder() {
        if (Application.platform == RuntimePlatform.OSXPlayer || Application.platform == RuntimePlatform.OSXEditor)
        {
            if (!Directory.Exists(JigTexturesFolderMac))
            {
                Directory.CreateDirectory(JigTexturesFolderMac);
            }
            return JigTexturesFolderMac;
        }
        else if (Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsEditor)
        {
            if (!Directory.Exists(JigTexturesFolderPC))
            {
                Directory.CreateDirectory(JigTexturesFolderPC);
            }
            return JigTexturesFolderPC;
        }
        else
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Uses the same platform selection as ModelsFolder, for the Models/Thumbnails subfolder.
    /// </summary>
    public static string ThumbnailsFolder() {
        if (Application.platform == RuntimePlatform.OSXPlayer || Application.platform == RuntimePlatform.OSXEditor) {
            if (!Directory.Exists(JigThumbnailsFolderMac)) {
                Directory.CreateDirectory(JigThumbnailsFolderMac);
            }
            return JigThumbnailsFolderMac;
        } else if (Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsEditor) {
            if (!Directory.Exists(JigThumbnailsFolderPc)) {
                Directory.CreateDirectory(JigThumbnailsFolderPc);
            }
            return JigThumbnailsFolderPc;
        } else {
            return string.Empty;
        }
    }

    /// <summary>
    /// Builds the payload for a single OBJ model with fixed visibility, type and version values,
    /// the logged-in username as author and the current Jig's description. The default name of one
    /// space trims to empty, so the name becomes the project name plus _model, e.g. project Gearbox
    /// gives Gearbox_model. A null modelName throws at Trim.
    /// </summary>
    public static SimpleJSON.JSONObject CreateNewModelJsonObject(string modelData, string modelName = " ") {

        var jsonData = new SimpleJSON.JSONObject();
        
        jsonData.Add("visibility", "public");
        jsonData.Add("filetype", "obj");
        jsonData.Add("version", 1);
        
        jsonData.Add("author", Security.Username);
        
        if(string.IsNullOrEmpty(modelName.Trim()))
        {
            jsonData.Add ("name", JigSingleton<DataManager>.Instance.JigData.JigMetaData.ProjectName + "_model");
        }
        else
        {
            jsonData.Add ("name", modelName);
        }
        jsonData.Add ("description", JigSingleton<DataManager>.Instance.JigData.JigMetaData.ProjectDescription);
        
        // The model text is stored under the model key after passing through the ToBase64
        // extension.
        jsonData.Add("model", modelData.ToBase64());
        
        return jsonData;
    }

    public static string SerializeJigData(bool prettyPrint = false) {
        // PrepareForSerialize must run before JsonUtility.ToJson reads JigData, because the JSON
        // reflects JigData exactly as it is at that moment. Output is compact unless prettyPrint
        // is true.
        JigSingleton<DataManager>.Instance.PrepareForSerialize();
        return JsonUtility.ToJson(JigSingleton<DataManager>.Instance.JigData,prettyPrint);
    }

    /// <summary>
    ///  Total jigs saved on device.
    /// </summary>
    public static int JigsSavedCount() {
        if (!Directory.Exists(LocalJigFolder)) {
            Debug.Log("No Jigs saved");
            return 0;
        }
        // Counts .jig files in every per-Jig subfolder (SearchOption.AllDirectories). The .json
        // copies written for a retail demo or Vision Pro are not counted, and neither are backups
        // or metadata files.
        return Directory.GetFiles(LocalJigFolder, "*" + ".jig", SearchOption.AllDirectories).Length;
    }

    #region JigFile

    /// <summary>
    /// Make a local path with filename for a specific Jig for a specific user Account id.
    /// </summary>
    public static string MakeLocalJigFilePath(string jigId, JigFileType fileType = JigFileType.JigFile) {
        // Every type lives in the Jig's own subfolder with the id as the file stem, e.g. jigId abc
        // with Backup gives <LocalJigFolder>/abc/abc.backup. The switch covers all four
        // JigFileType values.
        string fileExtension = "";

        switch (fileType) {
            case JigFileType.JigFile:
                fileExtension = ".jig";
                break;
            case JigFileType.JsonResource:
                fileExtension = ".json";
                break;
            case JigFileType.Backup:
                fileExtension = ".backup";
                break;
            case JigFileType.MetadataFile:
                fileExtension = ".meta";
                break;
        }

        return Path.Combine(LocalJigFolder, jigId + "/" + jigId + fileExtension);
    }

    /// <summary>
    /// Delete a specific Jig from the device.
    /// </summary>
    public static void DeleteJigFile(string jigId) {
        // JigFileExists is also true when only the .json copy exists. In that case the .jig path
        // is deleted, which File.Delete treats as a no-op for a missing file, and the .json file
        // stays.
        if (JigFileExists(jigId)) {
            File.Delete(MakeJigFilePath(jigId, JigFileType.JigFile));
        }
    }

    /// <summary>
    /// Delete the Backup file for a Jig
    /// </summary>
    public static void DeleteBackupFile(string jigId) {
        if (BackupExists(jigId)) {
            File.Delete(MakeBackupFilePath(jigId));
        }
    }

    /// <summary>
    /// Delete a Jig and all its assets from the device.
    /// </summary>
    /// <param name="jigId">The Id of the jig to delete</param>
    /// <param name="excludeBackup">Exclude backup files?</param>
    public static void DeleteJigFromDevice(string jigId, bool excludeBackup = true) {
        // Does nothing when the Jig has no folder under the current user's Jig folder.
        if (JigDirectoryExists(jigId)) {
            string jigDirPath = Path.Combine(LocalJigFolder, jigId);

            // With excludeBackup set and a backup present, only files directly inside the Jig
            // folder are deleted, except the backup. GetFiles is not recursive, so the folder
            // itself and any asset subfolders remain. With no backup, or with excludeBackup false,
            // the whole folder is removed recursively.
            if (excludeBackup) {
                string backupFilePath = MakeBackupFilePath(jigId);

                if (BackupExists(jigId)) {
                    var jigFilePaths = Directory.GetFiles(jigDirPath);
                    var filesToDelete = jigFilePaths.Where(f => f != backupFilePath)
                        .ToList();

                    // Delete all files in the Jig directory except the backup file.
                    foreach (string f in filesToDelete) {
                        File.Delete(f);
                    }
                }
                else {
                    Directory.Delete(Path.Combine(LocalJigFolder, jigId), true);
                    return;
                }
            }
            else {
                Directory.Delete(Path.Combine(LocalJigFolder, jigId), true);
            }
        }
    }

    /// <summary>
    /// Check if a Jig directory, and all the Jigs inside, exists, for a given Jig id.
    /// </summary>
    public static bool JigDirectoryExists(string jigId) {
        return Directory.Exists(Path.Combine(LocalJigFolder, jigId));
    }

    /// <summary>
    /// Check if a jig file exists for a given Jig id
    /// </summary>
    public static bool JigFileExists(string jigId) {
        // Either the normal .jig file or the .json form counts as the Jig being on the device.
        // SaveJigDataToFile writes the .json form for retail demo and Vision Pro saves.
        return File.Exists(MakeJigFilePath(jigId, JigFileType.JigFile)) ||
               File.Exists(MakeJigFilePath(jigId, JigFileType.JsonResource)) ;
    }

    /// <summary>
    /// Make a local path with filename for a specific Jig for a specific user Account id.
    /// </summary>
    public static string MakeJigFilePath(string jigId, JigFileType fileType = JigFileType.JigFile) {
        // Alias of MakeLocalJigFilePath; both produce the same path for every file type.
        return MakeLocalJigFilePath(jigId, fileType);
    }

    public static bool BackupExists(string jigId) {
        return File.Exists(MakeLocalJigFilePath(jigId, JigFileType.Backup));
    }

    public static string MakeBackupFilePath(string jigId) {
        return MakeLocalJigFilePath(jigId, JigFileType.Backup);
    }

    public static bool MetadataFileExists(string jigId) {
        return File.Exists(MakeLocalJigFilePath(jigId, JigFileType.MetadataFile));
    }

    /// <summary>
    /// Provides the DateTime of the most recent local backup if that time is more recent than the last server save,
    /// or null otherwise.
    /// </summary>
    public static DateTime? GetBackupTimeNewerThanLastSave(JigMetaData jigMetadata)
    {
        // The server timestamp is converted with Convert.ToDateTime and shifted to local time so
        // it can be compared with File.GetLastWriteTime, which already reports local time.
        DateTime lastSaveTime = Convert.ToDateTime(jigMetadata.DateUpdated).ToLocalTime();
        if (BackupExists(jigMetadata.Id)) {
            DateTime lastBackupTime = File.GetLastWriteTime(MakeBackupFilePath(jigMetadata.Id));
            lastBackupTime = lastBackupTime.ToLocalTime();
            // Only a strictly newer backup wins. A backup written at 10:05 against a save at 10:00
            // returns 10:05, while equal or older times fall through to null. ToLocalTime on a
            // value that is already local leaves it unchanged, so the repeated calls do not shift
            // it.
            if (DateTime.Compare(lastBackupTime, lastSaveTime) > 0)
            {
                return lastBackupTime.ToLocalTime();
            }
        }

        return null;
    }

    /// <summary>
    /// Load a Jig file from the device.
    /// </summary>
    public static string LoadJigFile(string path) {
        // Reads the whole file into memory and decodes it as UTF-8. There is no existence check,
        // so a missing path throws FileNotFoundException to the caller.
        Debug.Log("Using local Jig.");
        byte[] data = File.ReadAllBytes(path);
        return Encoding.UTF8.GetString(data);
    }

    /// <summary>
    /// Reads test.json from JigDirectory, the file SaveJigToTestFile writes, and starts
    /// FileIOWorkshop.LoadJigData on the GameManager tagged as a local file. Unlike
    /// LoadJigFromFile, it shows no loading indicator and does not check that the file exists.
    /// </summary>
    public static void LoadJigFromTestFile(Action onJigLoaded) {
        Debug.Log("Loading from test jig file.");
        var data = File.ReadAllBytes(JigDirectory() + "test.json"); 
        var jigData = Encoding.UTF8.GetString(data);
        JigSingleton<GameManager>.Instance.StartCoroutine(FileIOWorkshop.LoadJigData(jigData, onJigLoaded, JigOrigin.LocalFile)); 
    }

    public static void LoadJigFromBackup(string jigId, Action onJigLoaded) {
        // Any loaded Jig is unloaded first, so the backup is read with no Jig loaded.
        if (JigSingleton<GameManager>.Instance.IsJigLoaded) 
            JigSingleton<GameManager>.Instance.UnloadJig();
        LoadJigFromFile(jigId, onJigLoaded, JigFileType.Backup);
    }
    
    public static void LoadJigFromFile(string jigId, Action onJigLoaded, JigFileType fileType = JigFileType.JigFile) {
        // JigBeganLoading fires before any source is checked, so listeners receive it even when
        // the load ends in the alert below.
        EventManager.TriggerEvent(Events.JigBeganLoading, jigId);

        string jigData = "";
        LoadingIndicatorCanvasController.StartLoadingIndicator("LoadJigIndicator", Vector2.zero, JigSingleton<GameManager>.Instance.LoadingStage1String, 0.35f);

        // Sources are tried in order. An offline demo with ResourceJigLanguage set always takes
        // the Resources copy for a normal load, even when a local file exists. Next, a Backup
        // request reads the .backup file, and a JigFile request reads the Jig file.
        if (fileType == JigFileType.JigFile && JigSingleton<ServerManager>.Instance.IsOfflineDemo && !string.IsNullOrEmpty(ResourceJigLanguage)) {
            jigData = LoadJigFromResource(jigId);
        }
        else if (fileType == JigFileType.Backup && BackupExists(jigId)) {
            // LoadingJigFromFile is set only in the on-device branches, not for Resources loads,
            // and nothing here clears it.
            LoadingJigFromFile = true;
            jigData = LoadJigFile(MakeBackupFilePath(jigId));
        }
        else if (fileType == JigFileType.JigFile && JigFileExists(jigId)) {
            LoadingJigFromFile = true;
            // Prefers the .jig file and reads the .json form only when the .jig file is absent.
            jigData = LoadJigFile(File.Exists(MakeJigFilePath(jigId, JigFileType.JigFile)) ? MakeJigFilePath(jigId, JigFileType.JigFile) : MakeJigFilePath(jigId, JigFileType.JsonResource));
        }
        else if (JigSingleton<ServerManager>.Instance.IsOfflineDemo) {
            // Reached for an offline demo when none of the earlier branches applied, e.g. a Backup
            // request with no backup file, or a Jig with no local copy.
            jigData = LoadJigFromResource(jigId);
        }

        // When no branch produced text, the Oops alert is shown, the indicator stops and no
        // coroutine is started.
        if (!jigData.IsNullOrEmpty()) {
            LoadingIndicatorCanvasController.SetLoadingIndicatorText("LoadJigIndicator", JigSingleton<GameManager>.Instance.LoadingStage2String);

            // The viewer's menu button is made non-interactive for the load; this method does not
            // re-enable it.
            if (JigSingleton<UIController>.Instance.MainCanvas.GetComponent<ViewerPanel>().MenuButton != null) {
                JigSingleton<UIController>.Instance.MainCanvas.GetComponent<ViewerPanel>().MenuButton.interactable = false;
            }

            JigSingleton<GameManager>.Instance.StartCoroutine(FileIOWorkshop.LoadJigData(jigData, onJigLoaded, JigOrigin.LocalFile));
        }
        else {
            AlertManager.ShowNativeAlert("Oops!", "Jig couldn't be loaded.", null, null, null, null, false);
            LoadingIndicatorCanvasController.StopLoadingIndicator("LoadJigIndicator");
        }
    }

    /// <summary>
    /// Builds an extensionless Resources path, e.g. Jig abc in an offline demo gives
    /// OfflineDemo/jigs/abc/abc. For a language other than en, the localized asset abc-es (for es)
    /// is tried first. If it is missing, a warning is logged and the English asset is used. Returns
    /// null when neither exists.
    /// </summary>
    public static string LoadJigFromResource(string jigId) {
        string jigPath = _ressourcesUrlBase + "jigs/" + jigId + "/" + jigId;

        if (!string.IsNullOrEmpty(ResourceJigLanguage) && ResourceJigLanguage != "en") {
            var localizedJig = Resources.Load<TextAsset>(jigPath + '-' + ResourceJigLanguage);
            if (localizedJig != null) {
                Debug.Log("Using localized Jig from Resources: " + jigPath + '-' + ResourceJigLanguage);
                return localizedJig.text;
            }
            Debug.LogWarning("Localized Jig is missing: " + jigPath + '-' + ResourceJigLanguage + ". Using English.");
        }
        
        Debug.Log("Using local Jig from Resources: " + jigPath);
        TextAsset jigInResources = Resources.Load<TextAsset>(jigPath);
        return jigInResources != null ? jigInResources.ToString() : null;
    }

    public static void SaveJigToTestFile() {
        // Serializes the current Jig pretty-printed to test.json in JigDirectory, overwriting any
        // earlier copy. It then stops a SavingJigIndicator that this method does not start.
        var content = System.Text.Encoding.UTF8.GetBytes(SerializeJigData(true));
        File.WriteAllBytes(JigDirectory() + "test.json", content);
        LoadingIndicatorCanvasController.StopLoadingIndicator("SavingJigIndicator");
    }

    /// <summary>
    /// Writes to &lt;LocalJigFolder&gt;/&lt;id&gt;/&lt;id&gt;.jig unless a path is given. Either
    /// path switches to .json when ServerManager is saving for a retail demo or Vision Pro. When
    /// bytes is null, the current Jig is serialized compactly, so passing raw downloaded bytes
    /// skips serialization.
    /// </summary>
    public static void SaveJigDataToFile(string jigId, string path = null, byte[] bytes = null) {
        if (path == null) {
            path = Path.Combine(LocalJigFolder, jigId + "/" + jigId + ".jig");
        }

        if (JigSingleton<ServerManager>.Instance.SaveForRetailDemo || JigSingleton<ServerManager>.Instance.DownloadForVisionPro) {
            path = Path.ChangeExtension(path, ".json");
        }

        // On a first save the Jig subfolder may not exist yet, so it is created before the write.
        if (!Directory.Exists(Path.GetDirectoryName(path))) {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
        }

        if (bytes == null) {
            bytes = Encoding.UTF8.GetBytes(SerializeJigData(false));
        }

        // TryWriteAllBytes swallows IOException, so this method returns normally even when nothing
        // was written.
        TryWriteAllBytes(path, bytes);
    }

    public static void SaveJigMetaDataToFile(JigMetaData jigMetaData, string path = null) {
        if (path == null) {
            path = Path.Combine(LocalJigFolder, jigMetaData.Id + "/" + jigMetaData.Id + ".meta");
        }

        if (!Directory.Exists(Path.GetDirectoryName(path))) {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
        }

        // The metadata is written as JsonUtility JSON to <id>/<id>.meta. MakeJigListFromStoredJigs
        // reads these files back to build the device Jig list, and CheckDownloadedJig requires one
        // to exist.
        var metaData = UnityEngine.JsonUtility.ToJson(jigMetaData);
        byte[] bytes = Encoding.UTF8.GetBytes(metaData);

        TryWriteAllBytes(path, bytes);
    }

    /// <summary>
    /// Download a Jig and all assets to the device.
    /// </summary>
    public static void SaveJigToDevice(JigMetaData jigMetaData, bool downloadMovoJig = false) {
        // These ServerManager flags are set before the requests below, and this method does not
        // restore them. SaveJigsToDevice is also what makes LoadSerializedJigData call
        // DownoadJigAssetsToDevice.
        JigSingleton<ServerManager>.Instance.SaveJigsToDevice = true;
        JigSingleton<ServerManager>.Instance.DownloadOnly = true;
        JigSingleton<ServerManager>.Instance.SupportOfflineJigs = false;

        // The metadata file is written first, then the icon, Jig and QR code requests are made.
        // The local backup is deleted last, so GetBackupTimeNewerThanLastSave then returns null
        // for this Jig.
        SaveJigMetaDataToFile(jigMetaData);
        JigSingleton<ServerManager>.Instance.DownloadJigIcon(null, jigMetaData.Id, jigMetaData.ThumbnailURL, true, true);
        JigSingleton<ServerManager>.Instance.LoadJig(jigMetaData.Id, null, false, 0, downloadMovoJig);
        JigSingleton<ServerManager>.Instance.GetQRCode(jigMetaData.Id, false, true );
        DeleteBackupFile(jigMetaData.Id);
    }

    /// <summary>
    /// Update the device copy of the Jig.
    /// </summary>
    public static void UpdateDeviceJig(JigMetaData jigMetaData, byte[] rawData = null) {
        // The Jig id comes from the currently loaded Jig, while the metadata file is written under
        // the parameter's Id. The two paths agree when jigMetaData describes the loaded Jig.
        string jigId = DataManager.JigMetaData.Id;

        // Only a Jig already stored on the device is updated; otherwise nothing is written and no
        // indicator appears.
        if (!JigFileExists(jigId)) {
            return;
        }

        LoadingIndicatorCanvasController.StartLoadingIndicator("UpdateDeviceJigIndicator", Vector3.zero, "Updating device copy");

        SaveJigMetaDataToFile(jigMetaData);
        SaveJigDataToFile(jigId, null, rawData);
        JigSingleton<ServerManager>.Instance.DownloadJigIcon(null, jigId, jigMetaData.ThumbnailURL, true, true);

        // Jig models which haven't been saved on device.
        List<JigModel> modelsToDownload = DataManager.Models.Where(m => !m.IsTextBox() && !FileIOCore.ModelExists(jigId, Path.GetFileName(m.Uri))).ToList();
        // Text boxes have no model file and are excluded. Only models whose file name is missing
        // from the Jig folder are queued.
        var modelCount = modelsToDownload?.Count ?? 0;

        // Jig textures which haven't been saved on device.
        List<JigTexture> texturesToDownload = DataManager.Textures.Where(t => !FileIOCore.TextureExists(jigId, Path.GetFileName(t.Uri), out _)).ToList();
        var textureCount = texturesToDownload?.Count ?? 0;
        // Every completion callback below captures assetCount and decrements it, and the callback
        // that reaches zero stops the indicator. For example, 2 models and 1 texture give 3, and
        // the third callback to finish closes the indicator. With nothing missing, the indicator
        // stops at once.
        var assetCount = modelCount + textureCount;

        if (assetCount == 0) {
            LoadingIndicatorCanvasController.StopLoadingIndicator("UpdateDeviceJigIndicator");
        }

        if (modelsToDownload != null) {
            foreach (var m in modelsToDownload) {
                JigSingleton<ServerManager>.Instance.DownloadModel(
                    m.Uri,
                    JigSingleton<DataManager>.Instance.JigData.JigModelData.Models.IndexOf(m),
                    false,
                    null,
                    true,
                    () => {
                        assetCount--;
                        if (assetCount == 0) {
                            LoadingIndicatorCanvasController.StopLoadingIndicator("UpdateDeviceJigIndicator");
                        }
                    }
                );
            }
        }

        if (texturesToDownload != null) {
            foreach (var t in texturesToDownload) {
                // Texture callbacks count down even when an error is passed, so a failed download
                // still lets the indicator close.
                JigSingleton<ServerManager>.Instance.DownloadTexture(t.Uri, JigSingleton<DataManager>.Instance.JigData.JigModelData.Texture(t.UID), true, 0, error => {
                    assetCount--;
                    if (assetCount == 0) {
                        LoadingIndicatorCanvasController.StopLoadingIndicator("UpdateDeviceJigIndicator");
                    }
                });
            }
        }

        // Videos and sounds are fetched by a separate coroutine that is started but not awaited.
        // The indicator can therefore close before those downloads finish.
        JigSingleton<GameManager>.Instance.StartCoroutine(FileIOCore.DownoadJigAssetsToDevice());

        // The backup is deleted as soon as the downloads are started, not after they complete.
        FileIOCore.DeleteBackupFile(jigId);
    }

    public static void ClearLocalJigs() {
        // Only subfolders are deleted, each recursively, so files directly in the user folder,
        // such as jigList.json, remain. The array is taken before any deletion.
        var projectFolders = Directory.GetDirectories(LocalJigFolder);

        // traverse in reverse while deleting the jig folders
        for (int i = projectFolders.Length - 1; i >= 0; i--) {
            Directory.Delete(projectFolders[i], true);
        }

        EventManager.TriggerEvent(Events.JigsCleared);
    }

    static void DeSerializeJigList(string jigList, Action<List<JigMetaData>> callback = null) {
        SimpleJSON.JSONObject data = new SimpleJSON.JSONObject();

        // Accepts two input shapes. When spaces are on and no user is logged in, the text is an
        // object whose jigs member holds the list; otherwise the text is itself a JSON array. Both
        // shapes end up under a Projects key, and isJigList tells MakeProjectList which shape the
        // entries have. A missing jigs member leaves Projects out.
        bool isJigList = JigSingleton<ServerManager>.Instance.UseSpaces && !Security.IsLoggedIn();
        if (isJigList) {
            var jValue = SimpleJSON.JSONObject.Parse(jigList).GetValue("jigs");
            if (jValue != null)
                data.Add("Projects", jValue);
        }
        else {
            data.Add("Projects", SimpleJSON.JSONArray.Parse(jigList));
        }

        // The old list is emptied before a new list object replaces it, so any holder of the
        // previous list reference sees it empty.
        if (JigSingleton<DataManager>.Instance.AppData.JigList != null) {
            JigSingleton<DataManager>.Instance.AppData.JigList.Clear();
        }
        JigSingleton<DataManager>.Instance.AppData.JigList = JigSingleton<DataManager>.Instance.JigData.JigMetaData.MakeProjectList(data, isJigList);

        // The callback receives the new list before the indicator stops and before
        // JigListDownloaded is raised with false.
        if (callback != null) {
            callback(JigSingleton<DataManager>.Instance.AppData.JigList);
        }

        Debug.Log("Using local list.");

        LoadingIndicatorCanvasController.StopLoadingIndicator("RetrieveJigs");
        EventManager.TriggerEvent(Events.JigListDownloaded, false);
    }

    /// <summary>
    /// Create a jig list of all Jigs saved on device.
    /// </summary>
    public static void MakeJigListFromStoredJigs() {
        // Builds the list only from the user's device folders, not from jigList.json. A folder
        // counts only when it holds <id>.jig, so a Jig stored only as .json is skipped without a
        // log.
        string[] projectFolders = Directory.GetDirectories(LocalJigFolder);

        SimpleJSON.JSONObject data = new SimpleJSON.JSONObject();
        SimpleJSON.JSONArray jigs = new SimpleJSON.JSONArray();

        foreach (string projectPath in projectFolders)
        {
            var projectId = Path.GetFileName(projectPath);
            var hasJigFile = Directory.GetFiles(projectPath, projectId + ".jig").FirstOrDefault() != null;
            var metaFile = Directory.GetFiles(projectPath, projectId + ".meta").FirstOrDefault();

            if (!hasJigFile)
                continue;

            // A Jig file without its .meta companion cannot be listed, so it is logged and
            // skipped.
            if (metaFile == null)
            {
                Debug.LogError($"Skipping stored jig '{projectId}': no .meta file found.");
                continue;
            }

            // A read or parse exception skips only that folder, so one damaged Jig does not abort
            // the whole list.
            try
            {
                var metaJson = Encoding.UTF8.GetString(File.ReadAllBytes(metaFile));
                jigs.Add(SimpleJSON.JSONObject.Parse(metaJson));
            }
            catch (Exception e)
            {
                Debug.LogError($"Skipping stored jig '{projectId}': failed to read its metadata. {e.Message}");
            }
        }

        data.Add("Projects", jigs);

        // Passes true, the same flag DeSerializeJigList uses for the spaces jigs list. The event
        // is raised with no argument, unlike the false that DeSerializeJigList passes.
        JigSingleton<DataManager>.Instance.AppData.JigList = JigSingleton<DataManager>.Instance.JigData.JigMetaData.MakeProjectList(data, true);

        Debug.Log("Made Jig list from device Jigs.");        
        LoadingIndicatorCanvasController.StopLoadingIndicator("RetrieveJigs");
        EventManager.TriggerEvent(Events.JigListDownloaded);
    }

    /// <summary>
    /// Load the user Jig list from file.
    /// </summary>
    public static bool GetJigListFromFile(bool publicJigs, Action<List<JigMetaData>> callback = null) {
        // An offline demo reads the bundled publicJigList or myJigList, e.g.
        // OfflineDemo/jigs/publicJigList. Otherwise publicJigs is ignored and the cached
        // jigList.json in the user folder is read. Returns false when that source is missing, and
        // the callback is not called in that case.
        if (JigSingleton<ServerManager>.Instance.IsOfflineDemo) {
            var jigList = Resources.Load<TextAsset>(_ressourcesUrlBase + "jigs/" + (publicJigs ? "public" : "my") + "JigList");
            if (jigList != null) {
                DeSerializeJigList(jigList.ToString(), callback);
                return true;
            }
        }
        else {
            string fileName = Path.Combine(LocalJigFolder, "jigList.json");
            if (File.Exists(fileName)) {
                byte[] data = File.ReadAllBytes(fileName);
                DeSerializeJigList(Encoding.UTF8.GetString(data), callback);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Save a downloaded jig list to file
    /// </summary>
    public static void SaveJigListToFile(string data) {
        // Overwrites the cache that GetJigListFromFile reads; ClearLocalJigList deletes it.
        File.WriteAllText(Path.Combine(LocalJigFolder, "jigList.json"), data);
    }
    public static void ClearLocalJigList() {
        if (File.Exists(Path.Combine(LocalJigFolder, "jigList.json"))) {
            File.Delete(Path.Combine(LocalJigFolder, "jigList.json"));
        }
    }

    /// <summary>
    /// Save a downloaded model library to file
    /// </summary>
    public static void SaveModelLibraryToFile(string modelList) {
        File.WriteAllText(Path.Combine(LocalLibraryModelsFolder, "modelLibrary.json"), modelList);
    }

    /// <summary>
    /// Save a downloaded library model entry to file
    /// </summary>
    public static void SaveLibraryEntryToFile(LibraryEntry<LibraryModel> libraryEntry) {
        // Writes to <library>/<id>/<id>.json. The string overload below writes under an entries
        // subfolder instead, so the two do not share a location.
        string json =$"{UnityEngine.JsonUtility.ToJson(libraryEntry)}";
        string entryPath = Path.Combine(LocalLibraryModelsFolder, libraryEntry.Id.ToString());
        if (!Directory.Exists(entryPath)) {
            Directory.CreateDirectory(entryPath);
        }

        File.WriteAllText(Path.Combine(entryPath, string.Format("{0}.json", libraryEntry.Id)), json);
    }
    public static void SaveLibraryEntryToFile(string libraryEntry, int entryId) {
        // Stores the JSON text unchanged at <library>/entries/<id>/<id>.json.
        // SaveModelThumbnailToFile writes to the same entries/<id> folder.
        string entryPath = Path.Combine(LocalLibraryModelsFolder, "entries", entryId.ToString());
        if (!Directory.Exists(entryPath)) {
            Directory.CreateDirectory(entryPath);
        }

        File.WriteAllText(Path.Combine(entryPath, string.Format("{0}.json", entryId)), libraryEntry);
    }

    public static void SaveCategoryListToFile(string categoryList) {
        File.WriteAllText(Path.Combine(LocalLibraryModelsFolder, "categoryList.json"), categoryList);
    }

    /// <summary>
    /// Save a downloaded model thumbnail to file.
    /// </summary>
    public static void SaveModelThumbnailToFile(string fileName, string entryId, byte[] textureData) {
        // entryId is a string here and is joined as a path segment. The folder is created if
        // absent, and an IOException during the write is swallowed.
        string entryPath = Path.Combine(new string[] { LocalLibraryModelsFolder, "entries", entryId, fileName });
        if (!Directory.Exists(Path.GetDirectoryName(entryPath))) {
            Directory.CreateDirectory(Path.GetDirectoryName(entryPath));
        }
        TryWriteAllBytes(entryPath, textureData);
    }

    public static SimpleJSON.JSONObject LoadModelLibraryFromResource() {
        var modelLibrary = Resources.Load<TextAsset>(_ressourcesUrlBase + "modelLibrary/" + "modelLibrary");
        if (modelLibrary != null) {
            // The bundled library is a bare JSON array, so it is wrapped under a Models key.
            // Returns null when the asset is absent.
            return new SimpleJSON.JSONObject {{"Models", SimpleJSON.JSONArray.Parse(modelLibrary.ToString())}};
        }
        return null;
    }
    public static ModelCategories LoadCategoryListFromResource() {
        var categoryList = Resources.Load<TextAsset>(_ressourcesUrlBase + "modelLibrary/" + "categoryList");
        if (categoryList != null) {
            // Deserialized with JigUtilities.TryFromJson; returns null when the asset is missing.
            return JigUtilities.TryFromJson<ModelCategories>(categoryList.ToString(), true);
        }
        return null;
    }

    public static Texture2D LoadModelThumbnailFromResource(LibraryEntry<LibraryModel> libraryEntry) {
        // Thumbnails are looked up as modelLibrary/entries/<id>/model-<id>, e.g. entry 7 gives
        // modelLibrary/entries/7/model-7.
        string fileName = $"model-{libraryEntry.Id}";
        return Resources.Load<Texture2D>(string.Format("{0}modelLibrary/entries/{1}/{2}", _ressourcesUrlBase, libraryEntry.Id, fileName));
    }

    public static void LoadLibraryModelEntryFromResource(int entryId, string[] internalTags=null, Action<bool> onImportCallback=null) {
        LibraryEntry<LibraryModel> libraryEntry = LoadLibraryEntryFromResource(entryId);
        if (libraryEntry != null) {
            // Builds the model from the entry, fills its bytes from Resources and marks it Draco
            // whatever the item's file type is. It then imports the model on the GameManager,
            // forwarding onImportCallback. A missing model asset leaves Bytes null, but the import
            // still starts.
            var jigModel = GameManager.ModelLoader.MakeNewJigModelFromLibraryEntry(libraryEntry, internalTags);
            jigModel.Bytes = LoadLibraryModelFromResource(libraryEntry.Item);
            jigModel.Format = ModelFileFormat.Draco;

            JigSingleton<GameManager>.Instance.StartCoroutine(GameManager.ModelLoader.ImportModel(jigModel, false, true, libraryEntry.Item, onImportCallback));
        }
        else {
            Debug.LogError("Couldn't load library entry from resource. Resource is null.");
        }
    }

    public static LibraryEntry<LibraryModel> LoadLibraryEntryFromResource(int entryId) {
        // The entry JSON is stored as modelLibrary/entries/<id>/<id>, in the same folder as its
        // thumbnail.
        var jsonTextFile = Resources.Load<TextAsset>(string.Format("{0}modelLibrary/entries/{1}/{2}", _ressourcesUrlBase, entryId, entryId));
        if (jsonTextFile != null) {
            return JigUtilities.TryFromJson<LibraryEntry<LibraryModel>>(jsonTextFile.ToString(), true);
        }
        return null;
    }

    public static byte[] LoadLibraryModelFromResource(LibraryModel modelItem) {
        // Resources paths omit extensions, so only the stem of ItemUrl is kept. For example, item
        // 12 with an ItemUrl ending in chair.drc gives modelLibrary/items/12/chair. Returns the
        // TextAsset's raw bytes, or null.
        var tempModel = Resources.Load<TextAsset>(string.Format("{0}modelLibrary/items/{1}/", _ressourcesUrlBase, modelItem.Id) + Path.GetFileNameWithoutExtension(modelItem.ItemUrl));
        return tempModel != null ? tempModel.bytes : null;
    }

    public static Texture2D LoadLibraryModelTextureFromResource(LibraryModel modelItem, string textureUri) {
        // Uses the same item folder and extension stripping as LoadLibraryModelFromResource, but
        // loads a Texture2D.
        return Resources.Load<Texture2D>(string.Format("{0}modelLibrary/items/{1}/", _ressourcesUrlBase, modelItem.Id) + Path.GetFileNameWithoutExtension(textureUri));
    }

    /// <summary>
    /// Does the specified model file exist for a specific Jig
    /// </summary>
    /// <param name="jigId"></param>
    /// <param name="modelName">The name of the model file - extension required</param>
    public static bool ModelExists(string jigId, string modelName) {
        // The name is joined directly to the Jig folder, so it must carry its extension, e.g.
        // gear.glb, to match the stored file.
        return File.Exists(Path.Combine(LocalJigFolder, jigId + "/" + modelName));
    }

    public static byte[] LoadBinaryModelFromFile(string jigId, string modelName) {
        // Existence is checked with the loaded Jig's id, but the file is read with jigId;
        // GetModelFromUrl passes the loaded Jig's id, so both match there. When no file exists,
        // the bundled Resources copy is tried, which can return null.
        if (FileIOCore.ModelExists(DataManager.JigMetaData.Id, modelName))
        {
            return File.ReadAllBytes(Path.Combine(LocalJigFolder, jigId + "/" + modelName));
        }
        else
        {
            return LoadBinaryModelFromResource(jigId, modelName);
        }
    }

    public static byte[] LoadBinaryModelFromResource(string jigId, string fileName){
        // As with other Resources lookups the extension is dropped: gear.glb in Jig abc maps to
        // jigs/abc/gear and is read as raw TextAsset bytes.
        var tempModel = Resources.Load<TextAsset>(_ressourcesUrlBase + "jigs/" + jigId + "/" + Path.GetFileNameWithoutExtension(fileName));
        return tempModel != null ? tempModel.bytes : null;
    }

    public static void SaveModelToFile(string path, byte[] model) {
        // For retail-demo saves, the file is renamed to an extension Unity imports as a TextAsset.
        // An extension containing meme or glb becomes .bytes and anything else becomes .txt, e.g.
        // gear.glb gives gear.bytes and gear.drc gives gear.txt. LoadBinaryModelFromResource later
        // reads these through TextAsset.bytes.
        if (JigSingleton<ServerManager>.Instance.SaveForRetailDemo) {
            string sansExtension = Path.GetExtension(path);
            if (sansExtension.Contains("meme") || sansExtension.Contains("glb")) {
                path = Path.ChangeExtension(path, ".bytes");
            }
            else {
                path = Path.ChangeExtension(path, "txt");
            }

            if (Path.GetExtension(path) == "") {
                path += ".txt";
            }
        }

        if (!Directory.Exists(Path.GetDirectoryName(path))) {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
        }

        TryWriteAllBytes(path, model);
    }

    /// <summary>
    /// Determine if model and associated textures and thumbnail exist for a given path.
    /// Note: The out parameter is actually the given path if a model exists and has no textures to check.
    /// </summary>
    public static bool TextureExists(string jigId, string path, out string extension) {
        // Accepts any file in the Jig folder whose stem matches, with any extension. It reports
        // the extension of the first file GetFiles returns, e.g. wood.png requested with wood.astc
        // stored gives true and .astc. Any directory part of path is dropped first, and the
        // extension stays empty when the result is false.
        extension = "";

        var fileName = Path.GetFileName(path);
        string texturePath = Path.Combine(LocalJigFolder, jigId + "/" + fileName);
        // A Jig with no folder yet simply reports false.
        if (Directory.Exists(Path.GetDirectoryName(texturePath))) {
            var files = Directory.GetFiles(Path.GetDirectoryName(texturePath), Path.GetFileNameWithoutExtension(fileName) + ".*");
            if (files.Length > 0) {
                extension = Path.GetExtension(files[0]);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Load an image from the device.
    /// </summary>
    public static byte[] LoadTextureFromFile(string jigId, string textureName) {
        // No existence check is made, so a missing file throws; GetTextureFromUrl calls
        // TextureExists first.
        return File.ReadAllBytes(Path.Combine(LocalJigFolder, jigId + "/" + textureName));
    }

    public static Texture2D LoadTextureFromResource(string jigId, string fileName) {
        // Backslashes are turned into forward slashes first, so GetFileNameWithoutExtension also
        // strips Windows-style folder parts. Only the stem is looked up under jigs/<id>/.
        fileName = fileName.Replace("\\", "/");
        return Resources.Load<Texture2D>(_ressourcesUrlBase + "jigs/" + jigId + "/" + Path.GetFileNameWithoutExtension(fileName));
    }

    /// <summary>
    /// Save an image file to the device.
    /// </summary>
    public static void SaveTextureToFile(string path, byte[] textureData) {
        if (!Directory.Exists(Path.GetDirectoryName(path))) {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
        }
        TryWriteAllBytes(path, textureData);
    }

    /// <summary>
    /// Tries three Resources locations in order and returns the first hit:
    /// jigs/&lt;id&gt;/&lt;stem&gt;, then the sound subfolder, then sounds. Returns null if none
    /// exists.
    /// </summary>
    public static AudioClip LoadSoundFromResource(string jigId, string fileName) {
        string prefix = _ressourcesUrlBase + "jigs/" + jigId + "/";
        string justFileName = Path.GetFileNameWithoutExtension(fileName);
        AudioClip clip = Resources.Load<AudioClip>(prefix + justFileName);
        if (clip != null)
            return clip;
        
        clip = Resources.Load<AudioClip>(prefix + "sound/" + justFileName); // Some Jigs keep audio files in "jigs/{JigId}/sound/{filename}"

        return clip != null ? clip : Resources.Load<AudioClip>(prefix + "sounds/" + justFileName); // Others keep them in "jigs/{JigId}/sounds/{filename}"
    }

    /// <summary>
    /// Does a thumbnail(image) file exist at a specified path.
    /// </summary>
    public static bool ThumbnailExists(string jigId, string fileName) {
        return File.Exists(Path.Combine(LocalJigFolder, jigId + "/" + fileName));
    }

    /// <summary>
    /// Load an image from the device.
    /// </summary>
    public static byte[] LoadThumbnailFromFile(string jigId, string fileName) {
        return File.ReadAllBytes(Path.Combine(LocalJigFolder,jigId + "/" + fileName));
    }

    /// <summary>
    /// Load a jigs thumbnail(icon) from resources.
    /// </summary>
    public static Texture2D LoadJigIconFromResource(string jigId) {
        Debug.Log("Using thumbnail from resource");

        // Tries the name with a .2 suffix first and falls back to the plain name, e.g.
        // jigs/abc/jig-abc-color.2, then jigs/abc/jig-abc-color.
        string fileNamePath = _ressourcesUrlBase + "jigs/" + jigId + "/jig-" + jigId + "-color";

        Texture2D loadedTexture = Resources.Load<Texture2D>(fileNamePath + ".2");

        return loadedTexture != null ? loadedTexture : Resources.Load<Texture2D>(fileNamePath);
    }

    public static void SaveThumbnailToFile(string path, string jigId, byte[] thumbnail, bool deletePrevious = true) {
        if (!Directory.Exists(Path.GetDirectoryName(path))) {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
        }

        // Before writing, removes other .astc copies of this Jig's color thumbnail from the target
        // folder, keeping the target path itself. Files with other extensions or for other Jigs
        // stay, e.g. writing jig-abc-color.b.astc deletes jig-abc-color.a.astc.
        if (deletePrevious) {
            var filesToDelete = Directory.GetFiles(Path.GetDirectoryName(path))
                .Where(t => Path.GetExtension(t) == ".astc");

            foreach (var filePath in filesToDelete) {
                if (filePath != path && Path.GetFileName(filePath).Contains("jig-"+ jigId + "-color.")) {
                    File.Delete(filePath);
                }
            }
        }

        TryWriteAllBytes(path, thumbnail);
    }

    /// <summary>
    /// Returns the path to a specific Jig assets file.
    /// </summary>
    public static string GetJigAssetPath(string jigId, ServerIOWorkshop.JigAssetTypes assetType, string fileName) {
        // Assets live in <LocalJigFolder>/<id>/<assetType name>, such as video or sound. Matching
        // ignores extensions on both sides, so clip.mp4 is returned when clip.mov was asked for. A
        // missing folder, an empty folder and no match all return string.Empty, never null.
        string folderPath = Path.Combine(new string[] { LocalJigFolder, jigId, assetType.ToString() });
        if (!Directory.Exists(folderPath)) {
            return string.Empty;
        }

        var files = Directory.GetFiles(folderPath);
        if (files.Length == 0) {
            return string.Empty;
        }

        var file = files.FirstOrDefault(f => Path.GetFileNameWithoutExtension(f) == Path.GetFileNameWithoutExtension(fileName));
        if (!file.IsNullOrEmpty()) {
            return file;
        }

        return string.Empty;
    }

    public static VideoClip LoadVideoFromResource(JigVideoAsset videoAsset) {
        // Uses the loaded Jig's id and its default-language asset file id. The stem is loaded from
        // jigs/<id>/video/ under the Resources base.
        var fileName = Path.GetFileNameWithoutExtension(videoAsset.GetJigAsset().GetLangUriByIndex(DataManager.JigMetaData.DefaultLanguageIndex).AssetFileID);
        
        return Resources.Load<VideoClip>(Path.Combine(_ressourcesUrlBase + "jigs", DataManager.JigMetaData.Id, ServerIOWorkshop.JigAssetTypes.video.ToString(), fileName));
    }

    public static bool JigAssetExists(string jigId, ServerIOWorkshop.JigAssetTypes assetType, string fileName) {
        string folder = Path.Combine(new string[] { LocalJigFolder, jigId, assetType.ToString() });
        if (!Directory.Exists(folder)) {
            return false;
        }

        // Matches files named fileName with any extension; GetFiles returns an empty array when
        // nothing matches.
        var files = Directory.GetFiles(folder + "/", fileName + ".*");
        if (files == null) {
            return false;
        }

        return files.Length > 0;
    }

    public static void SaveJigAssetToFile(string jigId, ServerIOWorkshop.JigAssetTypes assetType, string fileName, byte[] assetData) {
        // Writes under the same asset-type folder that GetJigAssetPath and JigAssetExists read,
        // creating it if needed. fileName is used as given, so the caller supplies the extension.
        string path = Path.Combine(new string[] { LocalJigFolder, jigId, assetType.ToString(), fileName });
        if (!Directory.Exists(Path.GetDirectoryName(path))) {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
        }
        TryWriteAllBytes(path, assetData);
    }

    public static bool QRCodeExists(string jigId) {
        // QR codes are stored as QR-<id>.png directly in the Jig folder, e.g. QR-abc.png.
        return File.Exists(Path.Combine(LocalJigFolder, jigId, "QR-" + jigId + ".png"));
    }

    public static byte[] LoadQRCodeFromFile(string jigId) {
        return File.ReadAllBytes(Path.Combine(LocalJigFolder, jigId, "QR-" + jigId + ".png"));
    }

    public static Texture2D LoadQRCodeFromResource(string jigId) {
        string fileName = "QR-" + jigId;
        // The Resources form of the same name, with the .png dropped, under jigs/<id>/.
        return Resources.Load<Texture2D>(_ressourcesUrlBase + "jigs/" + jigId + "/" + Path.GetFileNameWithoutExtension(fileName));
    }

    public static void SaveQRCodeToFile(string jigId, byte[] textureData) {
        string path = Path.Combine(new string[] { LocalJigFolder, jigId, "QR-" + jigId + ".png" });
        if (!Directory.Exists(Path.GetDirectoryName(path))) {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
        }
        TryWriteAllBytes(path, textureData);
    }

    #endregion

    #region Utility
    /// <summary>
    /// Only IOException is caught and discarded, so the caller gets no sign that the write failed.
    /// Other exceptions, such as UnauthorizedAccessException or a null argument, still propagate.
    /// Most save helpers in this class write through here.
    /// </summary>
    public static void TryWriteAllBytes(string path, byte[] data) {
        try {
            File.WriteAllBytes(path, data);
        }
        catch (IOException) {
        }
    }

    /// <summary>
    /// Check whether or not a downloaded Jig has all its assets downloaded.<br></br>
    /// Used in Offline mode to check if a Jig is complete and can thus be opened.
    /// </summary>
    public static bool CheckDownloadedJig(string jigId) {
        // Checks run in order and stop at the first failure, logging which part is missing. The
        // order is the Jig file (.jig or .json), the metadata, each non-text-box model file, then
        // each texture by stem. The model and texture lists come from DataManager, so the data for
        // jigId must already be loaded there for the check to describe that Jig.
        if (!JigFileExists(jigId)) {
            JLogger.LogError(JigErrorType.JigLoading, "Offline mode - Jig file missing.");
            return false;
        }

        if (!MetadataFileExists(jigId)) {
            JLogger.LogError(JigErrorType.JigLoading, "Offline mode - Jig metadata missing.");
            return false;
        }

        foreach (JigModel m in DataManager.JigModelData.Models) {
            if (!(m.IsTextBox() || ModelExists(jigId, Path.GetFileName(m.Uri)))) {
                JLogger.LogError(JigErrorType.JigLoading, "Offline mode - Model missing: " + m.Uri);
                return false;
            }
        }

        foreach (JigTexture t in DataManager.JigModelData.Textures) {
            if (!TextureExists(jigId, Path.GetFileName(t.Uri), out string _)) {
                JLogger.LogError(JigErrorType.JigLoading, "Offline mode - Texture missing: " + t.Uri);
                return false;
            }
        }

        return true;
    }
    #endregion

    /// <summary>
    /// Bridges the coroutine to a Task. The coroutine runs on the GameManager and completes the
    /// TaskCompletionSource with whatever GetTextureFromUrl reports, which can be a texture whose
    /// UnityTexture is null. The task completes only when that coroutine reaches its callback.
    /// </summary>
    public static async Task<JigTexture> GetTextureFromUrlAsync(JigTexture texture, string url, int libraryEntryId = 0) {
        var tcs = new TaskCompletionSource<JigTexture>();
        
        JigSingleton<GameManager>.Instance.StartCoroutine(CRGetTextureFromUrl(texture, url, libraryEntryId, tcs));

        return await tcs.Task;
    }
    
    private static IEnumerator CRGetTextureFromUrl(JigTexture texture, string url, int libraryEntryId, TaskCompletionSource<JigTexture> tcs) {
        
        JigTexture finalTexture = null;
        
        yield return GetTextureFromUrl(texture, url, libraryEntryId, jigTexture => {
            finalTexture = jigTexture;
        });
        
        tcs.SetResult(finalTexture);
    }

    /// <summary>
    /// Get and load a texture from device or download from URL.
    /// </summary>
    /// <param name="texture">The Unity texture.</param>
    /// <param name="url">The url or path to download the texture from.</param>
    /// <param name="libraryEntryId">Optional library entry id, when for library model textures.</param>
    public static IEnumerator GetTextureFromUrl(JigTexture texture, string url, int libraryEntryId = 0, Action<JigTexture> onComplete=null) {
        string extension = "";
        // The stored Uri gets the API host prefixed here and is reduced back to its path and query
        // after loading. The url parameter drives the actual lookup or download.
        texture.Uri = ServerIOCore.AppendAPIHostToUrl(texture.Uri);
        
        // load texture from device
        if (JigSingleton<ServerManager>.Instance.SupportOfflineJigs) {
            // Offline path: a local file with the same stem wins, and url takes that file's
            // extension so the read uses the real name. For example, url tex/wood.png with
            // wood.astc stored reads wood.astc.
            if (TextureExists(DataManager.JigMetaData.Id, url, out extension)) {
                if (!Path.HasExtension(url)) {
                    url += extension;
                }
                else {
                    url = Path.ChangeExtension(url, extension);
                }

                byte[] bytes = LoadTextureFromFile(DataManager.JigMetaData.Id, Path.GetFileName(url));
                texture.FileName = Path.ChangeExtension(texture.FileName, extension);
                texture.UnityTexture = TextureLoader.MakeTexture2D(bytes, extension, texture.TextureType, texture);
            }
            else {
                Texture2D t = LoadTextureFromResource(DataManager.JigMetaData.Id, Path.GetFileName(url + extension));
                texture.FileName = Path.ChangeExtension(texture.FileName, extension);
                texture.UnityTexture = t;
                // DoneLoading is set here so the wait below ends even when Resources returns no
                // texture.
                texture.DoneLoading = true;
            }
        }
        // download texture from URL if not already downloaded or loaded
        else if (JigSingleton<DataManager>.Instance.JigData.JigModelData.Textures.Any(t => t.UID == texture.UID && t.DoneLoading)) {
            texture = JigSingleton<DataManager>.Instance.JigData.JigModelData.Texture(texture.UID);
        }
        else {
            // The download's completion is observed only through the wait below.
            JigSingleton<ServerManager>.Instance.DownloadTexture(url, texture, false, libraryEntryId);
        }

        // Waits until a Texture2D is present or the texture is flagged done, which covers both a
        // successful load and one that ended without an image.
        yield return new WaitUntil(() => texture.UnityTexture != null || texture.DoneLoading);

        // A missing image still reports back through onComplete, so async callers are not left
        // waiting, but LoadJigTexture is skipped.
        if (texture.UnityTexture == null) {
            onComplete?.Invoke(texture);
            yield break;
        }
        
        if (!string.IsNullOrEmpty(texture.Uri) && texture.Uri.Contains("http")) {
            texture.Uri = new Uri(texture.Uri).PathAndQuery;
        }
        
        TextureLoader.LoadJigTexture(texture);
        onComplete?.Invoke(texture);
    }

    /// <summary>
    /// Get all Jigs 3d models from the server or device, depending on preferences and availability.
    /// </summary>
    public static IEnumerator LoadModels() {
        // The missing-model alert is shown at most once per call, however many models have an
        // empty Uri.
        bool showedImportError = false;
        
        // Merge dupe model data values from original model to dupes.
        var models = JigSingleton<DataManager>.Instance.JigData.JigModelData.Models.OrderBy(m=>string.IsNullOrEmpty(m.OriginalUID));
        // OrderBy on a bool puts false first, so models with an OriginalUID are processed before
        // models without one. OrderBy is stable, so file order holds within each group.
        foreach (var jigModel in models) {
            var model = jigModel;
            
            // A duplicate takes its file Uri and text-box status from its original, looked up
            // first by OriginalUID and then by its own UID. If neither lookup finds a model, the
            // duplicate's own data is used. The original is only read; jigModel is still the model
            // that gets imported.
            if (!string.IsNullOrEmpty(jigModel.OriginalUID)) {
                JigModel original = JigSingleton<DataManager>.Instance.JigData.JigModelData.Model(jigModel.OriginalUID);
                
                if (original == null)
                    original = JigSingleton<DataManager>.Instance.JigData.JigModelData.Model(jigModel.UID);
                
                if (original != null) model = original;
            }
            
            // Text boxes are imported directly, with no file download.
            if (jigModel.IsTextBox() || model.IsTextBox()) {
                JigSingleton<GameManager>.Instance.StartCoroutine(GameManager.ModelLoader.ImportModel(jigModel));
            }
            else if (model.Uri.IsNullOrEmpty()) {
                // An empty Uri marks the model done so the final wait can finish. The model is
                // logged, and the single alert is shown.
                jigModel.DoneImporting = true;

                JLogger.LogError(JigErrorType.JigLoading, "Model URL is empty for model " + model.FullFileName);

                if (!showedImportError) {
                    AlertManager.ShowNativeAlert("Oops!", "A 3D object couldn't be loaded, and parts of your Jig might be missing.\n", null, null, null, null, true);
                    showedImportError = true;  // Only tell the user once that the jig couldn't be loaded.
                }
            }
            else {
                // Each file-backed model gets its own concurrent coroutine. The wait below holds
                // until every model in the Jig reports DoneImporting, not only the models started
                // here.
                JigSingleton<GameManager>.Instance.StartCoroutine(FileIOCore.GetModelFromUrl(jigModel, model.Uri));
            }
        }

        yield return new WaitUntil(() => JigSingleton<DataManager>.Instance.JigData.JigModelData.Models.Count(m => !m.DoneImporting) == 0);
    }

    public static IEnumerator GetModelFromUrl(JigModel model, string url) {
        // The URL is made absolute and moved to the current domain, then written back to model.Uri
        // before any request is made.
        url = ServerIOCore.AppendAPIHostToUrl(url);
        
        url = ServerIOCore.SetUrlToCurrentDomain(url);
        model.Uri = url;
        
        // ForceObj swaps the extension for both the request and model.Uri, e.g. parts/gear.drc
        // becomes parts/gear.obj.
        if (JigSingleton<ServerManager>.Instance.ForceObj) {
            url = Path.ChangeExtension(url, ".obj");
            model.Uri = url;
        }
        
        // Offline: the bytes come from the device file, or else from Resources. The format follows
        // the file extension: .glb gives GLB, .obj gives Obj, and anything else, such as .drc,
        // gives Draco.
        if (JigSingleton<ServerManager>.Instance.SupportOfflineJigs) {
            string modelFileName = Path.GetFileName(url);
            model.Bytes = LoadBinaryModelFromFile(DataManager.JigMetaData.Id, modelFileName);
            var ext = Path.GetExtension(modelFileName);
            if (ext.Contains(".glb")) {
                model.Format = ModelFileFormat.GLB;
            }
            else if (ext.Contains(".obj")) {
                model.Format = ModelFileFormat.Obj;
            }
            else {
                model.Format = ModelFileFormat.Draco;
            }

            // Couldn't load local model - most likely because the jig wasn't fully downloaded
            // Attempt to download that model.
            if (model.Bytes == null) {
                JigSingleton<ServerManager>.Instance.DownloadModel(url, JigSingleton<DataManager>.Instance.JigData.JigModelData.Models.IndexOf(model));
            }
        }
        else {
            // Online: the model is requested by its index in the Jig's model list. A Vision Pro
            // save also requests a sibling .col file with the same index, e.g. gear.col for
            // gear.glb.
            JigSingleton<ServerManager>.Instance.DownloadModel(url, JigSingleton<DataManager>.Instance.JigData.JigModelData.Models.IndexOf(model));
            
            if (JigSingleton<ServerManager>.Instance.SaveJigsToDevice && JigSingleton<ServerManager>.Instance.DownloadForVisionPro) {
                string path = Path.ChangeExtension(url,"col");
                JigSingleton<ServerManager>.Instance.DownloadModel(path, JigSingleton<DataManager>.Instance.JigData.JigModelData.Models.IndexOf(model));
            }
        }

        // Continues when bytes arrive or when the model is marked done without bytes. In the
        // second case the coroutine ends without importing.
        yield return new WaitUntil(() => model.Bytes != null || model.DoneImporting);
        
        if (model.Bytes != null) {
            model.Uri = new Uri(model.Uri).PathAndQuery; // Save the relative URL 
        }
        else {
            yield break;
        }

        // from .bytes
        yield return JigSingleton<GameManager>.Instance.StartCoroutine(GameManager.ModelLoader.ImportModel(model));
    }

    /// <summary>
    /// Load all textures for the currently loading Jig.
    /// </summary>
    static IEnumerator LoadTextures() {
        // Skips all texture work when neither the Jig nor any model declares textures, even if the
        // texture list is not empty.
        if (!(JigSingleton<DataManager>.Instance.JigData.JigModelData.HasTexture || JigSingleton<DataManager>.Instance.JigData.JigModelData.Models.Any(m => m.HasTexture))) {
            yield break;
        }

        Stopwatch textureTimer = new Stopwatch();
        textureTimer.Start();

        foreach (JigTexture t in JigSingleton<DataManager>.Instance.JigData.JigModelData.Textures) {
            // Textures without a Uri are loaded from data already present. Textures with a Uri
            // start GetTextureFromUrl, and yielding a frame after each start spreads many
            // downloads across frames.
            if (t.Uri.IsNullOrEmpty()) {
                TextureLoader.LoadJigTexture(t);
            }
            else {
                JigSingleton<GameManager>.Instance.StartCoroutine(GetTextureFromUrl(t, t.Uri));
                yield return null;
            }
        }

        // Blocks until every texture in the Jig reports DoneLoading, whichever branch handled it.
        yield return new WaitUntil(() => JigSingleton<DataManager>.Instance.JigData.JigModelData.Textures.Count(t => !t.DoneLoading) == 0);

        foreach (JigModel m in JigSingleton<DataManager>.Instance.JigData.JigModelData.Models) {
            // Each model drops the first texture reference that does not resolve in the Jig's
            // texture list, so at most one reference per model is removed in this pass.
            m.Textures.Remove(m.Textures.FirstOrDefault(t => JigSingleton<DataManager>.Instance.JigData.JigModelData.Texture(t) == null));
        }

        textureTimer.Stop();
    }

    public static IEnumerator LoadSerializedJigData(bool downloadOnly = false) {
        // downloadOnly skips the material refresh here and stops once assets are fetched, so no
        // stage is set up.
        if (!downloadOnly) {
            JigSingleton<MaterialManager>.Instance.UpdateMaterialList();
        }

        var modelWatch = new Stopwatch();
        modelWatch.Start();

        // Steps run strictly in order: models, then textures, then the optional device download of
        // videos and sounds. Each step is awaited as a nested coroutine before the next status
        // text is shown.
        LoadingIndicatorCanvasController.SetLoadingIndicatorText("LoadJigIndicator", JigSingleton<GameManager>.Instance.LoadingStage2String);
        yield return JigSingleton<GameManager>.Instance.StartCoroutine(LoadModels());
        modelWatch.Stop();
        // UI status report
        LoadingIndicatorCanvasController.SetLoadingIndicatorText("LoadJigIndicator", JigSingleton<GameManager>.Instance.LoadingStage3String);

        yield return JigSingleton<GameManager>.Instance.StartCoroutine(LoadTextures());

        // SaveJigsToDevice, set by SaveJigToDevice, adds the video and sound download to the load.
        if (JigSingleton<ServerManager>.Instance.SaveJigsToDevice) {
            yield return JigSingleton<GameManager>.Instance.StartCoroutine(DownoadJigAssetsToDevice());
        }

        if (downloadOnly) {
            LoadingIndicatorCanvasController.StopLoadingIndicator("LoadJigIndicator");
            yield break;
        }

        LoadingIndicatorCanvasController.SetLoadingIndicatorText("LoadJigIndicator", JigSingleton<GameManager>.Instance.LoadingStage4String);
        
        // Deserialization preparation and stage setup happen only for a full load, after all
        // assets are present.
        JigSingleton<DataManager>.Instance.PrepareForDeserialize();

        // Clean up the instructions.
        foreach (var a in JigSingleton<StageManager>.Instance.Stages) {
            a.StageInstructions = a.StageInstructions.Replace("\r",""); // Windows issue
        }

        // A Jig with no stages gets one blank stage and skips the memory check. Otherwise the
        // memory check runs first, then stage 0 is made current.
        if (JigSingleton<StageManager>.Instance.StageCount == 0) {
            JigSingleton<StageManager>.Instance.CreateInitialBlankStage();
        }
        else {
            FileIOCore.CollectIfLargeLoad();
            JigSingleton<StageManager>.Instance.SetCurrentStage(0);
        }
    }

    /// <summary>
    /// SupportOfflineJigs == false and SaveJigToDevice == true:
    /// Download all sounds and videos to device for fast offline load.
    /// </summary>
    static IEnumerator DownoadJigAssetsToDevice() {
        // Lists the videos and sounds whose UID file name has no stored file in the matching asset
        // folder. Each one is downloaded with its language-index-0 Uri, and the coroutine waits
        // until a shared counter reaches zero.
        bool done = false;

        // Jig video assets which haven't been saved on device.
        List<JigAsset> videosToDownload = JigSingleton<DataManager>.Instance.JigData.JigAssets.Videos.Where(t => !FileIOCore.JigAssetExists(DataManager.JigMetaData.Id, ServerIOWorkshop.JigAssetTypes.video, Path.GetFileName(t.UID))).ToList();

        // Jig sound assets which haven't been saved on device.
        List<JigAsset> soundsToDownload = JigSingleton<DataManager>.Instance.JigData.JigAssets.Sounds.Where(t => !FileIOCore.JigAssetExists(DataManager.JigMetaData.Id, ServerIOWorkshop.JigAssetTypes.sound, Path.GetFileName(t.UID))).ToList();

        // Each completion callback decrements assetCount whether success is true or false. For
        // example, 1 video and 2 sounds give 3, and the third callback sets done.
        int assetCount = videosToDownload.Count + soundsToDownload.Count;

        if (assetCount > 0) {
            if (videosToDownload != null) {
                foreach (var jv in videosToDownload) {
                    JigSingleton<ServerManager>.Instance.StartCoroutine(JigSingleton<ServerManager>.Instance.DownloadJigAsset(jv.GetLangUriByIndex(0), DataManager.JigMetaData.Id, ServerIOWorkshop.JigAssetTypes.video, success => {
                        assetCount--;
                        if (assetCount == 0) {
                            done = true;
                        }
                    }));
                }
            }

            if (soundsToDownload != null) {
                foreach (var js in soundsToDownload) {
                    JigSingleton<ServerManager>.Instance.StartCoroutine(JigSingleton<ServerManager>.Instance.DownloadJigAsset(js.GetLangUriByIndex(0), DataManager.JigMetaData.Id, ServerIOWorkshop.JigAssetTypes.sound, success => {
                        assetCount--;
                        if (assetCount == 0) {
                            done = true;
                        }
                    }));
                }
            }
        }
        else {
            // With nothing to fetch, the wait ends immediately.
            done = true;
        }

        yield return new WaitUntil(() => done);
    }
}
