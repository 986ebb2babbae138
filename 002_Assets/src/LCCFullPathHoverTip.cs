/*
 * Hover text shows the loaded LCC path, or the localized missing-LCC message until one is loaded.
 */
using I2.Loc;
using UnityEngine;

namespace DordaTra
{
    public class LCCFullPathHoverTip : IHoverTip
    {
        [SerializeField]
        private LocalizedString m_lccMisingTip;

        public override string GetHoverTip()
        {
            if(!Main.HasLoadedLCC)
            {
                return m_lccMisingTip;
            }
            return Main.LCCPath;
        }
    }
}
