/*
 * Holds a reference to one UI Text label and has no behaviour of its own.
 */
using UnityEngine;
using I2.Loc;
using UnityEngine.UI;

namespace DordaTra
{
    public class UIConstantLevel: MonoBehaviour
    {
        public Text Label;
    }
}
