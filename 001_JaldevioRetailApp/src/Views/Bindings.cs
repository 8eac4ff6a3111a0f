using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Jaldevio.Retail.App.Views;

// Short forms of the views' most repeated bindings, which keep the XAML small.

/// <summary>Visible while a bool property is true: <c>{local:Shown HasVat}</c>.</summary>
public sealed class Shown : Binding
{
    private static readonly BooleanToVisibilityConverter Visible = new();

    public Shown(string path) : base(path) => Converter = Visible;
}

/// <summary>A view model's generated command: <c>{local:Do Pay}</c> is <c>{Binding PayCommand}</c>.</summary>
public sealed class Do(string name) : Binding(name + "Command");

/// <summary>The view's own command from inside an item template: <c>{local:Up RemoveLine}</c> is RemoveLineCommand.</summary>
public sealed class Up : Binding
{
    public Up(string name) : base("DataContext." + name + "Command")
        => RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(UserControl), 1);
}
