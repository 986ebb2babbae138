/*
 * Base class for UI panels that show and hide by driving a CanvasGroup. It also keeps a per-type
 * registry so that one instance of each concrete panel type can be fetched with GetPanel. Awake
 * fetches the CanvasGroup and registers the panel, Start applies the default visibility, and
 * OnDestroy unregisters it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;


namespace DordaTra
{
    /// <summary>
    /// UIManager上的一个页面
    /// </summary>
    [RequireComponent(typeof(CanvasGroup))]
    public class UIPanel :  MonoBehaviour {
        private CanvasGroup m_canvasGroup;

        [SerializeField]
        private bool m_visibleDefault;
        
        public UnityAction OnVisibleChangeEvent;

        public bool Visible 
        {
            // Visibility is derived from alpha, so anything else that sets alpha above zero also
            // counts as visible.
            get { return m_canvasGroup.alpha > 0; }
            set
            {
                var oldValue            = Visible;
                 m_canvasGroup.alpha    = value ? 1.0f : 0.0f;
                 m_canvasGroup.interactable    = value;
                 m_canvasGroup.blocksRaycasts  = value;
                // Callbacks fire only on an actual change; setting the same value still rewrites
                // alpha, interactable and raycast blocking.
                if (value != oldValue) {
                    OnVisibleChange();
                    OnVisibleChangeEvent?.Invoke();
                }
            }
        }

        private static Dictionary<Type, UIPanel> m_panels = new Dictionary<Type, UIPanel>();

        protected virtual void Awake()
        {
             m_canvasGroup = GetComponent<CanvasGroup>();
             // A destroyed earlier panel compares equal to null under Unity's overload, so a
             // replacement can register. A live panel of the same type is logged and stays
             // registered.
             if (!m_panels.TryGetValue(GetType(), out var existing) || existing == null)
             {
                 m_panels[GetType()] = this;
             }
             else
             {
                 Debug.LogError($"UIPanel({GetType()}) Conflict!!");
             }
        }
      
        protected virtual void OnDestroy()
        {
            // Removes the entry only if this instance is the registered one, so destroying a
            // rejected duplicate does not unregister the live panel.
            if (m_panels.TryGetValue(GetType(), out var panel) && panel == this)
            {
                m_panels.Remove(GetType());
            }
        }

        public static T GetPanel<T>() where T: UIPanel
        {
            // Looks up by exact type, so a subclass is not found through its base type; returns
            // null when nothing is registered.
            m_panels.TryGetValue(typeof(T), out var panel);
            return panel as T;
        }
        protected virtual void Start()
        {
            Visible = m_visibleDefault;
        }

        protected virtual void OnVisibleChange() { }

        public bool IsMouseOver()
        {
            return Visible && RectTransformUtility.RectangleContainsScreenPoint(transform as RectTransform, Input.mousePosition);
        }
    }
}
