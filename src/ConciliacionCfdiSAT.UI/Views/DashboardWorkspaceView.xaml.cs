/*
 * Hosts the dashboard workspace, whose layout is defined entirely in its XAML.
 */
using System.Windows.Controls;

namespace ConciliacionCfdiSAT.UI.Views;

public partial class DashboardWorkspaceView : UserControl
{
    public DashboardWorkspaceView()
    {
        InitializeComponent();
    }
}
