using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;

namespace ArchiveTools.Shared.Theme;

public partial class HouseTheme : Styles
{
    // The XAML's styles first, the code-built ones after them, so that those stand where both say something.
    public HouseTheme()
    {
        AvaloniaXamlLoader.Load(this);
        InitializeComponent();
    }
}
