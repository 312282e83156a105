/*
 * Code-behind whose sole job is loading the control's XAML layout.
 */
using System.Windows.Controls;

namespace Tweaker.App.Views.Pages;

public partial class BenchmarkView : UserControl
{
    public BenchmarkView() => InitializeComponent();
}
