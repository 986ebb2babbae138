/*
 * A hover tip that always shows one localized string set in the inspector.
 */
using UnityEngine;

public class ConstantHoverTip : IHoverTip
{
    [SerializeField]
    private I2.Loc.LocalizedString m_tip;
    public override string GetHoverTip()
    {
        return m_tip;
    }

}
