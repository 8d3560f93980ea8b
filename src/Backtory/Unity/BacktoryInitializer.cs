/*
 * On Awake, compares the environment recorded in PlayerPrefs with the current one; if they differ,
 * the persisted setting file trades places with its backup. Then the configured init behaviour is
 * activated.
 */
using System.IO;

using UnityEngine;

namespace Backtory.Unity
{
    public class BacktoryInitializer : MonoBehaviour
    {
        public BacktoryInitializeBehaviour initBehaviour;

        private void Awake()
        {
            var settingFileNameOrig = Path.Combine(Application.persistentDataPath, "Backtory.setting");
            var settingFileNameBackup = Path.Combine(Application.persistentDataPath, "Backtory.setting.bak");
            var settingFileNameTemp = Path.Combine(Application.persistentDataPath, "Backtory.setting.tmp");

            // The default "p" makes a first run count as production. Because runningAsProd is the
            // constant true, the swap happens only when the last run was recorded as "d".
            var lastRunWasProd = (PlayerPrefs.GetString("BacktoryInitializer.LastRun", "p") == "p");
            const bool runningAsProd = true;
            
            // Detect environment change, move backup and original, move temp (previously original) to as backup
            if (runningAsProd != lastRunWasProd)
            {
                Debug.Log("Environment changed to " + (runningAsProd ? "production" : "development") +
                    ", switching setting files");
                // Moving through the temp name lets the original and the backup trade places. Each
                // move is skipped when its source is missing, so if only the original exists it
                // ends up as the backup.
                if (File.Exists(settingFileNameOrig))
                    File.Move(settingFileNameOrig, settingFileNameTemp);
                if (File.Exists(settingFileNameBackup))
                    File.Move(settingFileNameBackup, settingFileNameOrig);
                if (File.Exists(settingFileNameTemp))
                    File.Move(settingFileNameTemp, settingFileNameBackup);
                PlayerPrefs.SetString("BacktoryInitializer.LastRun", runningAsProd ? "p" : "d");
            }

            // The behaviour is activated after any swap, whether or not a swap took place.
            initBehaviour.gameObject.SetActive(true);
        }
    }
}
