/*
 * Gives static access to the debug text block on the page of the most recently constructed
 * DebugStatus. Reading returns an empty string and writing does nothing until an instance with a
 * loaded page and text block exists.
 */
using System.Windows.Controls;
using System.Windows;

namespace DordaTra
{
    public class DebugStatus : SubApplicationWithPage<DebugStatuspage>
    {
        public static string Text
        {
            get
            {
                if (m_instance?.m_page?.textBlockInfo?.Text != null)
                    return m_instance.m_page.textBlockInfo.Text;
                return "";
            }
            set
            {
                SetText(value);
            }
        }
        private static DebugStatus? m_instance;
        public DebugStatus(EUICommand toggleCommand) : base(toggleCommand)
        {
            m_instance = this;
        }

        public static void SetText(string content)
        {
            if (m_instance?.m_page?.textBlockInfo != null)
            {
                m_instance.m_page.textBlockInfo.Text = content;
            }
        }
    }
}
