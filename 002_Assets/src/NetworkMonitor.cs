/*
 * Every half second, tints a UI image green when DordaTra.ViewerNetworking reports a connection
 * and DordaTra.Main has loaded LCC, and red otherwise.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class NetworkMonitor : MonoBehaviour
{
    [SerializeField]
    private Image m_icon;

    private void Awake()
    {
        // The endless loop runs until Unity stops the coroutine, such as when this GameObject is
        // deactivated or destroyed.
        StartCoroutine(CheckNetworkState());
    }

    IEnumerator CheckNetworkState()
    {
        // Created once and reused on every pass, so the loop allocates nothing per wait.
        var wt = new WaitForSeconds(.5f);
        while (true)
        {
            if (DordaTra.ViewerNetworking.NetworkConnected && DordaTra.Main.HasLoadedLCC)
            {
                m_icon.color = Color.green;
            }
            else
            {
                m_icon.color = Color.red;
            }
            yield return wt;
        }
    }
}
