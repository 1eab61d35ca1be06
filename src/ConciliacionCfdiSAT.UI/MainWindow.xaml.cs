/*
 * Main window code-behind that only loads its XAML.
 */
using System.Windows;

namespace ConciliacionCfdiSAT.UI;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
