/*
 * Code-behind that only builds this control from its XAML markup.
 */
using System.Windows.Controls;

namespace Tweaker.App.Views.Pages;

public partial class GamesView : UserControl
{
    public GamesView() => InitializeComponent();
}
