/*
 * Abstract base for hover tips: subclasses supply the text, and pointer enter and exit pass this
 * element's RectTransform, that text and an optional label to UIManager.
 */
using Unity.VisualScripting;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using DordaTra;

public abstract class IHoverTip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    protected RectTransform m_rectTransform;
    [SerializeField]
    private Text m_label;
    private Selectable m_selectable;

    public abstract string GetHoverTip();

    /// <summary>
    /// Throws without a RectTransform, which both pointer handlers need; subclasses overriding
    /// Awake must call this.
    /// </summary>
    protected virtual void Awake()
    {
        m_rectTransform = GetComponent<RectTransform>();
        if (m_rectTransform == null)
        {
            throw new System.Exception($"{GetType()}: RectTransform Missing!");
        }
        m_selectable = GetComponent<Selectable>();
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        var content = GetHoverTip();
        // A non-interactable selectable shows no tip, even though the text has already been
        // fetched.
        if (m_selectable != null && !m_selectable.interactable)
        {
            return;
        }
        if (m_label != null)
        {
            UIManager.OnButtonHoverStart(m_rectTransform, content, m_label);
        }
        else
        {
            UIManager.OnButtonHoverStart(m_rectTransform, content);
        }
    }

    #region IPointerExitHandler

    /// <summary>
    /// Exit is always reported, even when enter returned early.
    /// </summary>
    public void OnPointerExit(PointerEventData eventData)
    {
        if (m_label != null)
        {
            UIManager.OnButtonHoverExit(m_rectTransform, m_label);
        }
        else
        {
            UIManager.OnButtonHoverExit(m_rectTransform);
        }

    }

    #endregion
}
