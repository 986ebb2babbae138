/*
 * Context menu panel that, when shown, records which figure element it targets by Id and type and
 * moves to the mouse position. MouseStartPosition keeps that screen position, and isMouseHover
 * tests whether the mouse is now inside the panel's rectangle.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace DordaTra.SimpleDrawer
{
    public class UIFigureContexMenu : UIPanel
    {
        public Button InsertPointButton;
        public Button SideViewButton;
        public Button DeleteButton;

        int m_targetId;
        Type m_targetType;
        public int TargetId => m_targetId;
        public Type TargetType => m_targetType;
        public bool isMouseHover
        {
            get
            {
                return RectTransformUtility.RectangleContainsScreenPoint( transform as RectTransform, Input.mousePosition );
            }
        }
        public Vector3 MouseStartPosition { get; private set; }
        public void Show( int targetId, Type targetType )
        {
            Visible = true;
            m_targetId = targetId;
            m_targetType = targetType;
            Vector3 mpos = Input.mousePosition;
            transform.position = mpos;
            MouseStartPosition = mpos;
        }
        public void Hide()
        {
            Visible = false;
        }
    }
}
