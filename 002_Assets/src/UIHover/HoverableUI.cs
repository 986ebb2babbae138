/*
 * On pointer enter, reports this object's RectTransform to UIManager as the hovered UI.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using DordaTra;

public class HoverableUI : MonoBehaviour, IPointerEnterHandler
{
    private Selectable m_selectable;
    private RectTransform m_this;
    
    /// <summary>
    /// Components are looked up again each time the object is enabled.
    /// </summary>
    void OnEnable()
    {
        m_this = GetComponent<RectTransform>();
        m_selectable = GetComponent<Selectable>();
    }
    
    public void OnPointerEnter(PointerEventData eventData)
    {
        if ((m_selectable != null && m_selectable.interactable) || m_this != null)
        {
            UIManager.UpateHoverableUI(m_this);
        }
    }

}
