/*
 * Shows one confirm dialog at a time. ShowSingleConfirm stores the callback and the close flag,
 * fills the texts and activates the object, and the listener added in Awake reads both when the
 * button is clicked.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

// a dialog with a title, a message and one confirm button; hidden until shown
public class UICommonAlertWindow : MonoBehaviour
{
    public Text txtTitle;
    public Text txtContent;
    public Button btnConfirm;
    public Text txtConfirm;

    Action mOnConfirm;
    bool mCloseOnConfirm;

    void Awake()
    {
        btnConfirm.onClick.AddListener(OnConfirm);
    }

    public void ShowSingleConfirm(string title, string content, Action onConfirm, string confirmText, bool closeOnConfirm = true)
    {
        mOnConfirm = onConfirm;
        mCloseOnConfirm = closeOnConfirm;
        txtTitle.text = title;
        txtContent.text = content;
        txtConfirm.text = confirmText;
        gameObject.SetActive(true);
    }

    void OnConfirm()
    {
        // Hiding happens before the callback runs, so a callback that calls ShowSingleConfirm
        // again leaves the dialog open.
        if (mCloseOnConfirm)
        {
            gameObject.SetActive(false);
        }
        mOnConfirm?.Invoke();
    }
}
