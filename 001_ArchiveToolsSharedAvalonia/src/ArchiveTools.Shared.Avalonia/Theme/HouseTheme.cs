using Avalonia.Markup.Xaml;
using Avalonia.Styling;

namespace ArchiveTools.Shared.Theme;

public class HouseTheme : Styles {
    public HouseTheme() {
        AvaloniaXamlLoader.Load(this);
    }
}
