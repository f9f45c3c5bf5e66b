/*
 * Builds in code the object tree the installer scene holds. An inactive root named Init gets an
 * InstallerWindow child and a hidden UICommonAlertWindow child, and each has named child objects
 * whose Button, Text and Slider components are assigned to its fields. The root is switched on
 * only after Init holds both windows, so every component starts with all of its fields already
 * set.
 */
using UnityEngine;
using UnityEngine.UI;

// What the installer's Unity scene holds: Init with its installer window and alert dialog, wired to its fields
public static class InstallerScene
{
    public static Init Build()
    {
        var root = new GameObject("Init");
        // Kept inactive while building so that, as in Unity, Awake and OnEnable of the added
        // components wait until the root is activated at the end, by which time every field is
        // wired.
        root.SetActive(false);
        Init init = root.AddComponent<Init>();

        InstallerWindow window = Child(root, "InstallerWindow").AddComponent<InstallerWindow>();
        window.btnClose = Child(window.gameObject, "btnClose").AddComponent<Button>();
        window.btnStart = Child(window.gameObject, "btnStart").AddComponent<Button>();
        window.txtVersion = Child(window.gameObject, "txtVersion").AddComponent<Text>();
        window.slider = Child(window.gameObject, "slider").AddComponent<Slider>();
        window.txtDownVolume = Child(window.gameObject, "txtDownVolume").AddComponent<Text>();
        window.txtDownSpeed = Child(window.gameObject, "txtDownSpeed").AddComponent<Text>();
        window.txtRestTime = Child(window.gameObject, "txtRestTime").AddComponent<Text>();

        GameObject dialogObject = Child(root, "UICommonAlertWindow");
        // The alert dialog starts hidden and stays inactive even after the root is switched on.
        dialogObject.SetActive(false);
        UICommonAlertWindow dialog = dialogObject.AddComponent<UICommonAlertWindow>();
        dialog.txtTitle = Child(dialogObject, "txtTitle").AddComponent<Text>();
        dialog.txtContent = Child(dialogObject, "txtContent").AddComponent<Text>();
        dialog.btnConfirm = Child(dialogObject, "btnConfirm").AddComponent<Button>();
        dialog.txtConfirm = Child(dialog.btnConfirm.gameObject, "txtConfirm").AddComponent<Text>();

        init.installerWindow = window;
        init.commonAlertWindow = dialog;
        root.SetActive(true);
        return init;
    }

    static GameObject Child(GameObject parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform);
        return go;
    }
}
