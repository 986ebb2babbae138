// Stand-in for the Unity engine (UnityEngine.EventSystems): UIBehaviour, and an EventSystem that sends pointer enter/exit and clicks from the stand-in Input.
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake()
        {
        }
    }

    public interface IPointerEnterHandler
    {
        void OnPointerEnter(PointerEventData eventData);
    }

    public interface IPointerExitHandler
    {
        void OnPointerExit(PointerEventData eventData);
    }

    public class PointerEventData
    {
        /// <summary>
        /// This carries no data here (no position, button or target), unlike Unity's, which is
        /// built from an EventSystem and filled by the input module.
        /// </summary>
        internal PointerEventData()
        {
        }
    }

    /// <summary>
    /// Each frame (its Update) finds the topmost Graphic under Input.mousePosition
    /// (screen-space model, later in the hierarchy is on top), sends OnPointerExit/OnPointerEnter to
    /// the handlers on the objects the pointer left/entered (the hit object and its parents), and
    /// turns a left press and release over a Button or Toggle into a click.
    /// </summary>
    public class EventSystem : UIBehaviour
    {
        private static EventSystem s_Current;

        private readonly HashSet<GameObject> m_Hovered = new HashSet<GameObject>();
        private Selectable m_Pressed;
        internal GameObject m_Selected;

        public static EventSystem current => s_Current != null && s_Current.isActiveAndEnabled ? s_Current : null;

        private void OnEnable()
        {
            if (s_Current == null)
            {
                s_Current = this;
            }
        }

        private void OnDisable()
        {
            if (s_Current == this)
            {
                s_Current = null;
            }
        }

        public bool IsPointerOverGameObject()
        {
            return TopmostGraphic(Input.mousePosition) != null;
        }

        /// <summary>
        /// Unlike Unity's input modules, this sends no down, up, click, drag or scroll events to
        /// handler interfaces; presses reach only Selectable components.
        /// </summary>
        private void Update()
        {
            Vector2 mouse = Input.mousePosition;
            Graphic top = TopmostGraphic(mouse);
            HashSet<GameObject> now = new HashSet<GameObject>();
            for (Transform t = top != null ? top.transform : null; t != null; t = t.parent)
            {
                now.Add(t.gameObject);
            }
            PointerEventData data = new PointerEventData();
            foreach (GameObject left in new List<GameObject>(m_Hovered))
            {
                if (!now.Contains(left) && left != null)
                {
                    foreach (IPointerExitHandler h in left.GetComponents<IPointerExitHandler>())
                    {
                        h.OnPointerExit(data);
                    }
                    foreach (Selectable s in left.GetComponents<Selectable>())
                    {
                        s.PointerExit();
                    }
                }
            }
            foreach (GameObject entered in now)
            {
                if (!m_Hovered.Contains(entered))
                {
                    foreach (IPointerEnterHandler h in entered.GetComponents<IPointerEnterHandler>())
                    {
                        h.OnPointerEnter(data);
                    }
                    foreach (Selectable s in entered.GetComponents<Selectable>())
                    {
                        s.PointerEnter();
                    }
                }
            }
            m_Hovered.Clear();
            m_Hovered.UnionWith(now);

            Selectable under = top != null ? top.gameObject.GetComponentInParent<Selectable>() : null;
            if (Input.GetMouseButtonDown(0))
            {
                m_Pressed = under;
                m_Selected = under != null ? under.gameObject : null;
                m_Pressed?.PointerDown();
            }
            if (Input.GetMouseButtonUp(0) && m_Pressed != null)
            {
                Selectable pressed = m_Pressed;
                m_Pressed = null;
                pressed.PointerUp(pressed == under);
            }
        }

        /// <summary>The last (topmost) active graphic of a canvas, under a visible canvas group, containing the point.</summary>
        private static Graphic TopmostGraphic(Vector2 screenPoint)
        {
            Graphic found = null;
            foreach (GameObject root in ObjectRegistry.GameObjectsSnapshot())
            {
                if (root.transform.parent == null && root.activeInHierarchy && root.GetComponent<Canvas>() != null)
                {
                    Search(root.transform, screenPoint, ref found);
                }
            }
            return found;
        }

        private static void Search(Transform t, Vector2 screenPoint, ref Graphic found)
        {
            if (!t.gameObject.activeInHierarchy)
            {
                return;
            }
            CanvasGroup group = t.GetComponent<CanvasGroup>();
            if (group != null && group.enabled && !group.blocksRaycasts)
            {
                return;
            }
            // Graphic.raycastTarget is not checked, so any enabled Graphic can be hit, unlike in
            // Unity's GraphicRaycaster.
            Graphic g = t.GetComponent<Graphic>();
            if (g != null && g.enabled && RectTransformUtility.RectangleContainsScreenPoint(g.rectTransform, screenPoint))
            {
                found = g;
            }
            for (int i = 0; i < t.childCount; i++)
            {
                Search(t.GetChild(i), screenPoint, ref found);
            }
        }
    }
}
