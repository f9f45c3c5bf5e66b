using UnityEngine;
using UnityEngine.UI;

// the installer's main window: version, progress texts and slider, start and close buttons
public class InstallerWindow : MonoBehaviour
{
    public Button btnClose;
    public Button btnStart;
    public Text txtVersion;
    public Slider slider;
    public Text txtDownVolume;
    public Text txtDownSpeed;
    public Text txtRestTime;

    /// <summary>
    /// Overwrites all three texts; status-only calls from Init pass empty strings, clearing speed
    /// and remaining time.
    /// </summary>
    public void SetProgressInfo(string downVolume, string downSpeed, string restTime)
    {
        txtDownVolume.text = downVolume;
        txtDownSpeed.text = downSpeed;
        txtRestTime.text = restTime;
    }
}
