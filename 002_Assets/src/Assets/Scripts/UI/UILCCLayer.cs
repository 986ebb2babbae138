using UnityEngine;
using UnityEngine.UI;

namespace DordaTra
{
    /// <summary>
    /// One row of the filter panel's LCC layer list.
    /// </summary>
    public class UILCCLayer : MonoBehaviour
    {
        public Image Icon;
        public Text Label;
        public Toggle Toggle;
    }
}
