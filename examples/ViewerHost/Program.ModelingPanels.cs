using DordaTra;
using I2.Loc;
using UnityEngine;
using UnityEngine.UI;

namespace ViewerHost
{
    public static partial class Program
    {
        /// <summary>
        /// The contents of the walls, doors and windows panels in the panel slot (screen pixels). The walls panel: its
        /// information text, the bottom level, top level and wall type dropdowns, the loop toggle, the bottom and top
        /// offsets (minus button, input, plus button in a row); a door or window panel: its family-symbol dropdown and its
        /// information text. Each has its Draw, AI and Canvas buttons at the bottom and its close button at the top right.
        /// </summary>
        static void LayOutWallAndFamilyPanels(Transform tools)
        {
            var walls = Child(tools, "m_wallPanel").GetComponent<UIWallPanel>();
            Place(Child(walls.transform, "m_information"), 216f, 920f, 300f, 60f);
            var dropdowns = new[] { "m_bottomLevels", "m_upLevels", "m_wallTypes" };
            for (int i = 0; i < dropdowns.Length; i++)
            {
                PlaceDropdown(Child(walls.transform, dropdowns[i]).GetComponent<Dropdown>(), 870f - 34f * i);
            }
            PlaceButton(Child(walls.transform, "m_loopWall"), 80f, 768f, 24f, 24f);
            var offsets = new[] { "m_bottomOffset", "m_topOffset" };
            for (int i = 0; i < offsets.Length; i++)
            {
                float y = 734f - 34f * i;
                var field = SerializedValue<object>(walls, offsets[i]);
                var row = UIObject(offsets[i], walls.gameObject).transform;
                Place(row, 216f, y, 300f, 28f);
                var parts = new[] { ("Minus", 100f, 28f), ("Input", 176f, 100f), ("Plus", 252f, 28f) };
                foreach (var (part, x, width) in parts)
                {
                    var element = SerializedValue<Component>(field, part).transform;
                    element.SetParent(row, false);
                    PlaceButton(element, x, y, width, 28f);
                }
            }
            PlacePanelButtons(walls, walls.CloseButton);
            Serialized(walls, "m_dropdownNoneOption", new LocalizedString("None"));
            Serialized(walls, "m_defText0", new LocalizedString("1. Choose the bottom and top levels"));
            Serialized(walls, "m_defText1", new LocalizedString("2. Choose a wall type"));
            Serialized(walls, "m_defText2", new LocalizedString("3. Draw the walls, or let the AI draw them"));
            Serialized(walls, "m_topLevelLowerThenBottomLevelWarning", new LocalizedString("The top level must be above the bottom level"));
            Serialized(walls, "m_wallTypeTranslation", new LocalizedString("Type"));
            Serialized(walls, "m_wallFamilyTranslation", new LocalizedString("Family"));
            Serialized(walls, "m_wallThinessTranslation", new LocalizedString("Thickness"));
            Serialized(walls, "m_wallPointTipText", new LocalizedString("Corner {0}"));
            Serialized(walls, "m_drawWallCornerText", new LocalizedString("Click on the scan to add a corner, right click a corner to remove it"));
            Serialized(walls, "m_canvasContextTipText", new LocalizedString("Edit the walls on the floor plan"));

            foreach (var (name, family) in new[] { ("m_doorPanel", "door"), ("m_windowPanel", "window") })
            {
                var panel = Child(tools, name).GetComponent<UIAbstractFamilySymbolPanel>();
                PlaceDropdown(Child(panel.transform, "m_familySymbols").GetComponent<Dropdown>(), 920f);
                Place(Child(panel.transform, "m_information"), 216f, 850f, 300f, 80f);
                PlacePanelButtons(panel, panel.CloseButton);
                Serialized(panel, "m_dropdownNoneOption", new LocalizedString("None"));
                Serialized(panel, "m_defText0", new LocalizedString($"1. Choose a {family} type"));
                Serialized(panel, "m_defText1", new LocalizedString($"2. Click on a wall of the Revit model to place the {family}"));
                Serialized(panel, "m_defText2", new LocalizedString($"3. Or let the AI place the {family}s"));
                Serialized(panel, "m_familySymbolNameText", new LocalizedString(family));
                Serialized(panel, "m_familySymbolTypeText", new LocalizedString("Type"));
                Serialized(panel, "m_familySymbolFamilyText", new LocalizedString("Family"));
                Serialized(panel, "m_familySymbolSizeText", new LocalizedString("Size"));
                Serialized(panel, "m_familySymbolMissingWarning", new LocalizedString($"Choose a {family} type"));
                Serialized(panel, "m_hostWallNotFoundWarning", new LocalizedString("No wall of the Revit model there"));
                Serialized(panel, "m_drawPositionText", new LocalizedString($"Click on a wall of the Revit model to place the {family}"));
                Serialized(panel, "m_canvasContextTipText", new LocalizedString($"Edit the {family}s on the floor plan"));
            }
        }

        /// <summary>A dropdown across the panel at a height, its caption over it.</summary>
        static void PlaceDropdown(Dropdown dropdown, float y)
        {
            PlaceButton(dropdown.transform, 216f, y, 300f, 28f);
            Place(dropdown.captionText.transform, 216f, y, 300f, 28f);
        }

        /// <summary>The panel's Draw, AI and Canvas buttons in a row at its bottom, its close button at its top right.</summary>
        static void PlacePanelButtons(Component panel, Button close)
        {
            PlaceButton(close.transform, 360f, 968f, 24f, 24f);
            var buttons = new[] { "m_drawButton", "m_aiButton", "m_canvasButton" };
            for (int i = 0; i < buttons.Length; i++)
            {
                PlaceButton(Child(panel.transform, buttons[i]), 116f + 100f * i, 610f, 90f, 32f);
            }
        }
    }
}
