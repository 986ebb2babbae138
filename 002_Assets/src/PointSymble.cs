/*
 * A UIPoint that reports itself to UIManager as the hovered UI when the pointer enters it. Each
 * time the base display refresh runs, it also tints its icon with a stored colour.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DordaTra
{
    public class PointSymble : UIPoint, IPointerEnterHandler
    {
        [SerializeField] private Image m_icon;

        public void OnPointerEnter(PointerEventData eventData)
        {
            var selfRt = transform as RectTransform;
            // The rectangle is tested again against the raw mouse position before UIManager is
            // told.
            if (RectTransformUtility.RectangleContainsScreenPoint(selfRt, Input.mousePosition))
                UIManager.UpateHoverableUI(selfRt);
        }

        public void SetColor(Color color)
        {
            // The colour is only stored here; the icon takes it on the next UpdateDisplay.
            m_symbleColor = color;
        }

        private Color m_symbleColor = Color.white;

        protected override void UpdateDisplay()
        {
            base.UpdateDisplay();
            m_icon.color = m_symbleColor;
        }
    }
}
