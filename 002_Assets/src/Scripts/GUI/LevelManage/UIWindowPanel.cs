/*
 * Supplies window data to the shared family-symbol panel: it lists the plugin's window types,
 * starts window editing on the canvas, and converts each canvas window into two endpoints and a
 * height for AI creation.
 */
using System.Collections.Generic;
using UnityEngine;
using DordaTra.SimpleDrawer;

namespace DordaTra
{
    public class UIWindowPanel : UIAbstractFamilySymbolPanel
    {
        protected override EFamilyInstanceType FamiliySymbolType => EFamilyInstanceType.Window;

        protected override List<FamilySymbolData> GetFamilySymbols()
        {
            return m_revitData?.WindowTypes;
        }

        protected override void OnCanvasClick()
        {
            if (UIEditingCanvas.Figure == null)
                return;
            base.OnCanvasClick();
            UIEditingCanvas.Figure.StartEditWindow();
        }

        protected override List<(Vector3 pos, Vector3 rot, float height)> GetAICreationData()
        {
            // Each window spans half its width either side of its position along its direction, at
            // height Up. For example, width 1.2 at x = 5 along (1,0,0) gives x = 5.6 and x = 4.4.
            var windows = new List<(Vector3 position0, Vector3 position1, float height)>();
            UIEditingCanvas.Figure.ForEachWindow((window) =>
            {
                var width = window.Width;
                var height = window.Height;
                var pos = window.Position;            
                pos.y = window.Up;
                var position0 = pos + window.Direction * width / 2;
                var position1 = pos - window.Direction * width / 2;
                windows.Add((position0, position1, height));
            });
            return windows;
        }
    }
}
