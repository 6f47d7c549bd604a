/*
 * Code-behind for a window whose content is defined only in XAML.
 */
using System.Windows;
namespace TormeRo
{
public partial class ProgressWindow : Window
{
    public ProgressWindow()
    {
        InitializeComponent();
    }
}
}
