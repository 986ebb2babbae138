/*
 * Base component that listens to Main.OnRevitPluginDataChanged only while enabled and exposes the
 * current Revit and viewer data. Subclasses override OnPluginDataChange, and any override of
 * OnEnable or OnDisable must call base to keep the subscription paired.
 */
using UnityEngine;

namespace DordaTra
{
    public abstract class PluginDataMonitor : MonoBehaviour
    {
        protected RevitPluginData m_revitData { get { return Main.RevitPlugnData; } }
        protected ViewerData m_localData => ViewerNetworking.LocalData;

        protected virtual void OnEnable()
        {
            Main.OnRevitPluginDataChanged += OnPluginDataChange;
        }

        protected virtual void OnPluginDataChange()
        {
        }

        protected virtual void OnDisable()
        {
            Main.OnRevitPluginDataChanged -= OnPluginDataChange;
        }
    }
}
