// Engine stand-in for UnityEngine.Events and the uGUI controls the project uses. The renderer stand-in: an active
// Text prints "[<object name>] <text>" when it is shown or its text changes. Clicks come from Player's input.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    /// <summary>
    /// Imitates Unity's event class and the Button, Text and Slider controls with a few members
    /// each, and no layout or input handling.
    /// </summary>
    public delegate void UnityAction();

    public class UnityEvent
    {
        readonly List<UnityAction> mListeners = new List<UnityAction>();

        public void AddListener(UnityAction call)
        {
            mListeners.Add(call);
        }

        public void RemoveListener(UnityAction call)
        {
            mListeners.Remove(call);
        }

        public void RemoveAllListeners()
        {
            mListeners.Clear();
        }

        public void Invoke()
        {
            foreach (UnityAction call in mListeners.ToArray())
            {
                call();
            }
        }
    }
}

namespace UnityEngine.UI
{
    public class Selectable : MonoBehaviour
    {
        public bool interactable { get; set; } = true;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : Events.UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class Text : MonoBehaviour
    {
        string mText = "";

        public string text
        {
            get { return mText; }
            set
            {
                if (mText == value)
                {
                    return;
                }
                mText = value ?? "";
                if (isActiveAndEnabled)
                {
                    Draw();
                }
            }
        }

        void OnEnable()
        {
            Draw();
        }

        void Draw()
        {
            if (mText.Length > 0)
            {
                System.Console.Out.WriteLine("[" + name + "] " + mText);
            }
        }
    }

    public class Slider : MonoBehaviour
    {
        float mValue;

        public float minValue { get; set; }
        public float maxValue { get; set; } = 1f;

        public float value
        {
            get { return mValue; }
            // Unlike Unity, changing minValue or maxValue later does not re-clamp value, and no
            // change event fires.
            set { mValue = System.Math.Clamp(value, minValue, maxValue); }
        }
    }
}
