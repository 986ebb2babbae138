/*
 * Wraps a toolbar button: Activated stores a flag and shows or hides a mark with it, while
 * interactable and visible pass straight through to the button and to the game object.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace DordaTra
{
    /// <summary>
    /// A toolbar button that can be shown as activated (its tool is on).
    /// </summary>
    public class UIToolBarCommand : MonoBehaviour
    {
        [SerializeField] private Button m_button;
        [SerializeField] private GameObject m_activatedMark;

        private bool m_activated;

        public bool Activated
        {
            get { return m_activated; }
            set
            {
                m_activated = value;
                // The mark always mirrors the flag, so set the state through this property only.
                m_activatedMark.SetActive(value);
            }
        }

        public bool interactable
        {
            get { return m_button.interactable; }
            set { m_button.interactable = value; }
        }

        public bool visible
        {
            get { return gameObject.activeSelf; }
            set { gameObject.SetActive(value); }
        }

        public void SetClickHandler(UnityAction onClick)
        {
            // Clearing first makes each call replace the handler set by the previous call instead
            // of adding another one.
            m_button.onClick.RemoveAllListeners();
            m_button.onClick.AddListener(onClick);
        }
    }
}
