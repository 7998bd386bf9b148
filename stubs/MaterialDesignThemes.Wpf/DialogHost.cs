// A stand-in for DialogHost of the MaterialDesignThemes package, which is not served on this
// machine; the real one is used on Windows. It holds only what galriNex uses: Identifier, the
// static Show(content, identifier) and CloseDialogCommand. The dialog is drawn over the host's own
// content on a dimmed layer; a click on that layer or CloseDialogCommand closes it.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf;

public class DialogHost : ContentControl
{
    public static readonly RoutedCommand CloseDialogCommand = new(nameof(CloseDialogCommand), typeof(DialogHost));

    public static readonly DependencyProperty IdentifierProperty = DependencyProperty.Register(
        nameof(Identifier), typeof(object), typeof(DialogHost), new PropertyMetadata(null));

    public object? Identifier
    {
        get => GetValue(IdentifierProperty);
        set => SetValue(IdentifierProperty, value);
    }

    private static readonly List<DialogHost> LoadedHosts = new();
    private readonly ContentPresenter _dialog = new() { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    private readonly Border _overlay;
    private TaskCompletionSource<object?>? _pending;

    public DialogHost()
    {
        _overlay = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0x80, 0, 0, 0)),
            Visibility = Visibility.Collapsed,
            Child = new Border { Background = Brushes.White, Padding = new Thickness(16), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Child = _dialog }
        };
        _overlay.MouseLeftButtonDown += (_, e) => { if (e.OriginalSource == _overlay) Close(null); };

        // The host's own content sits under the overlay in one grid cell.
        var grid = new FrameworkElementFactory(typeof(Grid));
        grid.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
        Template = new ControlTemplate(typeof(DialogHost)) { VisualTree = grid };

        CommandBindings.Add(new CommandBinding(CloseDialogCommand, (_, e) => Close(e.Parameter)));
        Loaded += (_, _) => { if (!LoadedHosts.Contains(this)) LoadedHosts.Add(this); };
        Unloaded += (_, _) => LoadedHosts.Remove(this);
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        if (VisualTreeHelper.GetChildrenCount(this) > 0 && VisualTreeHelper.GetChild(this, 0) is Grid g && !g.Children.Contains(_overlay))
            g.Children.Add(_overlay);
    }

    /// <summary>Shows the content in the loaded host with this identifier; completes when it closes, with the close parameter.</summary>
    public static Task<object?> Show(object content, object dialogIdentifier)
    {
        var host = LoadedHosts.FirstOrDefault(h => Equals(h.Identifier, dialogIdentifier))
            ?? throw new InvalidOperationException($"No loaded DialogHost has the Identifier '{dialogIdentifier}'.");
        if (host._pending != null) throw new InvalidOperationException("The DialogHost is already open.");
        host._pending = new TaskCompletionSource<object?>();
        host._dialog.Content = content;
        host._overlay.Visibility = Visibility.Visible;
        return host._pending.Task;
    }

    private void Close(object? parameter)
    {
        var pending = _pending;
        _pending = null;
        _overlay.Visibility = Visibility.Collapsed;
        _dialog.Content = null;
        pending?.TrySetResult(parameter);
    }
}
