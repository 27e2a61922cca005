using System.Collections;
using UnityEngine;

// Keeps a backup file of the open jig on the device, saved on demand and a while after each change.
public static class AutoSaveManager
{
    public const float BackupDelaySeconds = 30f;

    private static Coroutine _backupTimer;

    public static void SaveBackup(bool evenIfSaved = false)
    {
        var gameManager = GameManager.Instance;
        if (gameManager == null || !gameManager.IsJigLoadedForEditing || (gameManager.IsJigSaved && !evenIfSaved))
        {
            return;
        }

        var jigId = DataManager.JigMetaData.Id;
        FileIOCore.SaveJigDataToFile(jigId, FileIOCore.MakeBackupFilePath(jigId));
    }

    // Restarts the countdown to the next backup.
    public static void StartBackupTimer()
    {
        var gameManager = GameManager.Instance;
        if (_backupTimer != null)
        {
            gameManager.StopCoroutine(_backupTimer);
        }

        _backupTimer = gameManager.StartCoroutine(BackupAfterDelay());
    }

    private static IEnumerator BackupAfterDelay()
    {
        yield return new WaitForSeconds(BackupDelaySeconds);
        _backupTimer = null;
        SaveBackup();
    }
}
