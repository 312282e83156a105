/*
 * Code-behind whose sole job is loading the control's XAML layout.
 */
using System.Windows.Controls;

namespace Tweaker.App.Views.Pages;

public partial class RuntimeView : UserControl
{
    public RuntimeView() => InitializeComponent();
}
