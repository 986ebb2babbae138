/*
 * A hover tip that shows m_normalTip when AIInteractManager.AIDataValid holds at hover time,
 * otherwise m_errorTip.
 */
using UnityEngine;
using DordaTra;

public class OneClickHoverTip : IHoverTip
{
    [SerializeField]
    private I2.Loc.LocalizedString m_normalTip;
    [SerializeField]
    private I2.Loc.LocalizedString m_errorTip;
    public override string GetHoverTip()
    {
        if (DordaTra.AIInteract.AIInteractManager.AIDataValid)
        {
            return m_normalTip;
        }
        else
        {
            return m_errorTip;
        }
    }
}
