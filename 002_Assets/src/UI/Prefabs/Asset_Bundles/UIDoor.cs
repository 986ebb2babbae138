/*
 * Door variant of the family symbol panel: it lists the plugin's door types, starts door editing
 * on the canvas, and turns each canvas door into a start point, end point and height for batch
 * creation.
 */
using System.Collections.Generic;
using UnityEngine;


namespace DordaTra
{
    public class UIDoorPanel : UIAbstractFamilySymbolPanel
    {
        protected override EFamilyInstanceType FamiliySymbolType => EFamilyInstanceType.Door;
        protected override List<FamilySymbolData> GetFamilySymbols()
        {
            return m_revitData?.DoorTypes;
        }

        protected override void OnCanvasClick()
        {
            // Without a canvas figure, the click does nothing.
            if (UIEditingCanvas.Figure == null)
                return;
            base.OnCanvasClick();
            UIEditingCanvas.Figure.StartEditDoor();
        }

        protected override List<(Vector3 pos, Vector3 rot, float height)> GetAICreationData()
        {
            var doorDatas = UIEditingCanvas.Figure.GetAllDoors();
            if (doorDatas == null || doorDatas.Count == 0)
            {
                Debug.LogError("no door data found!");
                return null;
            }

            float floorHeight = AIInteract.AIInteractManager.HeightInfo.Ground;

            var returnList = new List<(Vector3 pos, Vector3 rot, float height)>();
            foreach (var door in doorDatas)
            {
                var width = door.Width;
                var height = door.Height;
                var center = door.Position;

                // The endpoints lie half the width on either side of the center along the door's
                // direction, at mid-height above the ground. For example, width 1, height 2,
                // ground 0 and direction (1,0,0) at (3,_,4) give (3.5,1,4) and (2.5,1,4).
                center.y = floorHeight + height / 2f;
                Vector3 p1 = center + width / 2f * door.Direction;
                Vector3 p2 = center - width / 2f * door.Direction;

                returnList.Add((p1, p2, height));
            }
            return returnList;


        }
    }
}
