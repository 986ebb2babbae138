// stand-in for Unity Visual Scripting (Unity.VisualScripting)
using UnityEngine;

namespace Unity.VisualScripting
{
    public static class ComponentHolderProtocol
    {
        /// <summary>
        /// Adds a component to the GameObject of a GameObject or a component.
        /// </summary>
        public static T AddComponent<T>(this Object uo) where T : Component
        {
            if (uo is GameObject gameObject)
            {
                return gameObject.AddComponent<T>();
            }
            if (uo is Component component)
            {
                return component.gameObject.AddComponent<T>();
            }
            throw new System.NotSupportedException($"{uo} holds no components");
        }
    }
}
