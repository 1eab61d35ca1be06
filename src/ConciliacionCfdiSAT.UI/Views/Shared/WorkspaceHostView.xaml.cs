/*
 * Code-behind for a user control that only loads its XAML.
 */
using System.Windows.Controls;

namespace ConciliacionCfdiSAT.UI.Views.Shared;

public partial class WorkspaceHostView : UserControl
{
    public WorkspaceHostView()
    {
        InitializeComponent();
    }
}
