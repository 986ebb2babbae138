/*
 * Wraps a Revit level, or just a name, as an item for WPF list and combo boxes. ToString supplies
 * the displayed Name, and the Level property returns the level only while it is still a valid
 * Revit object.
 */
using Autodesk.Revit.DB;

namespace DordaTra
{
    public class LevelOptionItem
    {
        private Level m_level;
        /// <summary>
        /// Copied from the level at construction, so renaming the level later doesn't change it.
        /// </summary>
        public string Name;
        /// <summary>
        /// Returns null for a name-only item, or once the level has been deleted or is otherwise no
        /// longer valid.
        /// </summary>
        public Autodesk.Revit.DB.Level Level
        {
            get
            {
                if (m_level == null || !m_level.IsValidObject)
                {
                    return null;
                }
                return m_level;
            }
        }

        public LevelOptionItem(Autodesk.Revit.DB.Level level)
        {
            m_level = level;
            Name = level.Name;
        }

        /// <summary>
        /// A name-only item, whose Level property is always null.
        /// </summary>
        public LevelOptionItem(string name)
        {
            Name = name;
        }

        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// Returns null when there is no selection or when the selected item isn't a
        /// LevelOptionItem.
        /// </summary>
        public static LevelOptionItem GetCurrentSelectedLevelItem(System.Windows.Controls.ListBox listBoxLevels)
        {
            if (listBoxLevels != null && listBoxLevels.Items.Count > 0 && listBoxLevels.SelectedIndex >= 0)
            {
                return listBoxLevels.Items[listBoxLevels.SelectedIndex] as LevelOptionItem;
            }

            return null;
        }

        public static LevelOptionItem GetCurrentSelectedLevelItem(System.Windows.Controls.ComboBox comboBoxLevels)
        {
            if (comboBoxLevels != null && comboBoxLevels.Items.Count > 0 && comboBoxLevels.SelectedIndex >= 0)
            {
                return comboBoxLevels.Items[comboBoxLevels.SelectedIndex] as LevelOptionItem;
            }

            return null;
        }
    }
}
