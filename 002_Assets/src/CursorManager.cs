/*
 * Picks one cursor icon each frame and applies it through the CursorResources asset. Any module
 * can request a non-default icon through the static methods. Update then resolves the winner in
 * order: a hovered UI button forces Pointer, otherwise any registered icon is used, otherwise
 * Normal. The display step calls SetCursor only when the chosen icon changes.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using DordaTra.XnityRuntime;

namespace DordaTra
{
    public class CursorManager : MonoBehaviour
    {
        [SerializeField]
        private CursorResources m_resources;

        /// <summary>
        /// Keyed by the module's GetHashCode, so registering the same module again replaces its
        /// icon rather than adding a second entry.
        /// </summary>
        private static Dictionary<int, EIcon> m_registeredCursors = new Dictionary<int, EIcon>();

        private EIcon m_cursorType;
        private bool m_cursorDirty;
        public static void RegisterCursor(MonoBehaviour module, EIcon cursor)
        {
            var key = module.GetHashCode();
            // None and Normal count as no request, so they remove the module's entry instead of
            // storing it.
            if (cursor == EIcon.None || cursor == EIcon.Normal)
            {
                Unregister(module);
            }
            else if (m_registeredCursors.ContainsKey(key))
            {
                m_registeredCursors[key] = cursor;
            }
            else
            {
                m_registeredCursors.Add(key, cursor);
            }
        }

        public static void Unregister(MonoBehaviour module)
        {
            var key = module.GetHashCode();
            if (m_registeredCursors.ContainsKey(key))
            {
                m_registeredCursors.Remove(key);
            }
        }

        private void UpdateCursorIconType()
        {
            var preCursorType = m_cursorType;
            var newCursorType = preCursorType;
            if (UIManager.TryGetCurrentHoverButton(out var curButton))
            {
                newCursorType = EIcon.Pointer;
            }
            else if (m_registeredCursors.Count > 0)
            {
                // With several modules registered, whichever entry the dictionary enumerates first
                // wins.
                newCursorType = m_registeredCursors.First().Value;
            }
            else
            {
                newCursorType = EIcon.Normal;
            }

            if (preCursorType != newCursorType)
            {
                m_cursorType = newCursorType;
                m_cursorDirty = true;
            }
        }

        private void UpdateCursorIconDisplay()
        {
            // The dirty flag is reset even when no resource matches, so a type with no entry
            // leaves the previous hardware cursor in place until the type changes again.
            if (!m_cursorDirty)
                return;

            var cursorRes = m_resources.FindByType(m_cursorType);
            cursorRes?.Setup();

            m_cursorDirty = false;
        }

        private void Update()
        {
            UpdateCursorIconType();

            UpdateCursorIconDisplay();
        }
    }
}
