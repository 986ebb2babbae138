/*
 * Code-behind for the debug status page; its constructor loads the XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;

namespace DordaTra
{
    /// <summary>
    /// DebugStatuspage.xaml 的交互逻辑
    /// </summary>
    public partial class DebugStatuspage : Page
    {
        public DebugStatuspage()
        {
            InitializeComponent();
        }
    }
}
