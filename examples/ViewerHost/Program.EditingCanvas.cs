using DordaTra;
using DordaTra.SimpleDrawer;
using I2.Loc;
using UnityEngine;
using UnityEngine.UI;

namespace ViewerHost
{
    public static partial class Program
    {
        /// <summary>
        /// What the scene holds for the editing of the AI floor plan: the editing canvas's Save button at the bottom
        /// right, the free side view at the top of the right-hand column (its title, close button and the image of
        /// its camera, 320 x 180, with the camera framing 4 m), the simplify messages of the modeling tools, and the
        /// ContexMenu prefab's three buttons one under the other (the menu is centred on the mouse when shown).
        /// </summary>
        static void LayOutEditingCanvas()
        {
            var editingCanvas = UIPanel.GetPanel<UIEditingCanvas>();
            PlaceButton(Child(editingCanvas.transform, "m_figureSaveButton"), 1540f, 60f, 100f, 32f);

            var sideView = editingCanvas.FreeSideView;
            PlaceInParent(sideView.transform, 1600f, 0f, 320f, 220f);
            PlaceInParent(Child(sideView.transform, "m_tittle"), 10f, 4f, 270f, 20f);
            PlaceInParent(Child(sideView.transform, "m_closeButton"), 290f, 2f, 24f, 24f).gameObject.AddComponent<Image>();
            PlaceInParent(Child(sideView.transform, "m_renderImage"), 0f, 30f, 320f, 180f);
            sideView.Camera.orthographicSize = 2f;
            Serialized(sideView, "m_doorTittleText", new LocalizedString("Door"));
            Serialized(sideView, "m_windowTittleText", new LocalizedString("Window"));

            var tools = UIPanel.GetPanel<UIModelingTools>();
            Serialized(tools, "m_simplifySuccessText", new LocalizedString("Walls simplified"));
            Serialized(tools, "m_simplifyFailedText", new LocalizedString("Nothing to simplify"));

            var menu = Resources.Load<GameObject>("ContexMenu").GetComponent<UIFigureContexMenu>();
            ((RectTransform)menu.transform).sizeDelta = new Vector2(120f, 90f);
            var buttons = new Button[] { menu.InsertPointButton, menu.SideViewButton, menu.DeleteButton };
            for (int i = 0; i < buttons.Length; i++)
            {
                var rect = (RectTransform)buttons[i].transform;
                rect.sizeDelta = new Vector2(120f, 28f);
                rect.anchoredPosition = new Vector2(0f, 30f - 30f * i);
                buttons[i].gameObject.AddComponent<Image>();
            }
        }
    }
}
