/*
 * Shows a module placeholder whose content is defined entirely in its XAML.
 */
using System.Windows.Controls;

namespace ConciliacionCfdiSAT.UI.Views;

public partial class ModulePlaceholderView : UserControl
{
    public ModulePlaceholderView()
    {
        InitializeComponent();
    }
}
