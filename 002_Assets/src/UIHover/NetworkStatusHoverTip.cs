/*
 * A hover tip chosen when hovered, from ViewerNetworking.NetworkConnected; the inspector can
 * override either default string.
 */
using UnityEngine;
using DordaTra;

public class NetworkStatusHoverTip : IHoverTip
{
    [SerializeField]
    private I2.Loc.LocalizedString m_connectedString = "LCC Model-Viewer-CN";
    [SerializeField]
    private I2.Loc.LocalizedString m_disconnectedString = "LCC Model-Viewer-DN";

    public override string GetHoverTip()
    {
        return ViewerNetworking.NetworkConnected ? m_connectedString : m_disconnectedString;
    }
}
