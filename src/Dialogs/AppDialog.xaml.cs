using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using BranoMex;
using System.Windows.Controls;

namespace BranoMex.Dialogs;

/// <summary>Visual style of the small illustration in a dialog's title row.</summary>
public enum DialogKind { Info, Success, Warning, Error, Question }

/// <summary>
/// The app's themed replacement for <see cref="MessageBox"/>: borderless card, close button,
/// illustration dot, and Primary/Secondary buttons. Every interaction other than the primary
/// button dismisses it as a decline, so <see cref="Show"/> returns true only for an explicit
/// primary press.
///
/// Modal rather than modeless: the caller's next step depends on the returned answer.
/// </summary>
public partial class AppDialog : Window
{
    /// <summary>
    /// Starts false, so any close path that doesn't set it, such as Alt+F4 or the owner closing,
    /// reads as a decline.
    /// </summary>
    private bool _accepted;

    public AppDialog()
    {
        InitializeComponent();

        DragArea.MouseLeftButtonDown += (_, e) =>
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                try { DragMove(); }
                catch { /* DragMove throws if the button already let go — harmless */ }
            }
        };

        // Enter, X and Secondary decline; only an explicit primary click accepts.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                _accepted = false;
                Close();
                e.Handled = true;
            }
        };
    }

    private void Configure(string title, string body, DialogKind kind,
        string primaryText, string? secondaryText, object? extra)
    {
        Title = title;
        TitleText.Text = title;
        BodyText.Text = body;
        // Collapsing an empty body also removes its 14px top margin, so the title row isn't
        // followed by a blank gap.
        BodyText.Visibility = string.IsNullOrEmpty(body) ? Visibility.Collapsed : Visibility.Visible;
        PrimaryActionButton.Content = primaryText;

        // When secondaryText is null the button keeps its collapsed state from the XAML; Configure
        // runs once per instance, from Build.
        if (secondaryText != null)
        {
            SecondaryButton.Content = secondaryText;
            SecondaryButton.Visibility = Visibility.Visible;
        }
        if (extra != null)
        {
            ExtraContent.Content = extra;
            ExtraContent.Visibility = Visibility.Visible;
        }
        else
        {
            ExtraContent.Visibility = Visibility.Collapsed;
        }

        var (geometry, colorKey) = kind switch
        {
            DialogKind.Success  => ("M2,9 L7,14 L16,3", "StatusGood"),
            DialogKind.Warning  => ("M9,1 L17,16 L1,16 Z M9,6.5 L9,11 M9,13 L9,13.6", "StatusWorking"),
            DialogKind.Error    => ("M3,3 L15,15 M15,3 L3,15", "StatusBad"),
            DialogKind.Question => ("M5.5,6 A3.6,3.6 0 1 1 9,10 L9,12 M9,14.4 L9,15", "Accent"),
            _                   => ("M9,8 L9,15 M9,4 L9,4.8", "Accent"),  // info "i"
        };
        GlyphPath.Data = Geometry.Parse(geometry);
        // A resource reference keeps the stroke following theme changes, while the disc background
        // below is a one-time copy of the colour.
        GlyphPath.SetResourceReference(Shape.StrokeProperty, colorKey);
        GlyphPath.StrokeThickness = 1.8;
        GlyphPath.StrokeStartLineCap = PenLineCap.Round;
        GlyphPath.StrokeEndLineCap = PenLineCap.Round;
        GlyphPath.StrokeLineJoin = PenLineJoin.Round;
        GlyphPath.Fill = null;
        // Alpha 0x24 (36 of 255, about 14%) gives a faint tint of the glyph colour. If there is no
        // application or the resource isn't a SolidColorBrush, the disc stays transparent.
        GlyphDisc.Background = Application.Current?.TryFindResource(colorKey) is SolidColorBrush accent
            ? new SolidColorBrush(Color.FromArgb(0x24, accent.Color.R, accent.Color.G, accent.Color.B))
            : Brushes.Transparent;
    }

    private void PrimaryButton_Click(object sender, RoutedEventArgs e) { _accepted = true; Close(); }
    private void SecondaryButton_Click(object sender, RoutedEventArgs e) { _accepted = false; Close(); }
    private void CloseButton_Click(object sender, RoutedEventArgs e) { _accepted = false; Close(); }

    /// <summary>
    /// The owner is used only when it is loaded and visible; otherwise the dialog becomes
    /// its own top-level window, centred on the screen and shown in the taskbar.
    /// </summary>
    internal static AppDialog Build(Window? owner, string title, string body, DialogKind kind,
        string primaryText, string? secondaryText = null, object? extra = null)
    {
        var dialog = new AppDialog();
        // WPF cannot make an unshown window an owner, so an unloaded or hidden owner is ignored
        // here.
        if (owner != null && owner.IsLoaded && owner.IsVisible)
            dialog.Owner = owner;
        else
        {
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            dialog.ShowInTaskbar = true;
        }
        dialog.Configure(title, body, kind, primaryText, secondaryText, extra);
        // Focus the primary button once the dialog is shown.
        dialog.Loaded += (_, _) => dialog.PrimaryActionButton.Focus();
        return dialog;
    }

    /// <summary>Shows the dialog modally; returns true for the primary action only.</summary>
    internal static bool Show(Window? owner, string title, string body, DialogKind kind,
        string primaryText, string? secondaryText = null, object? extra = null)
    {
        var dialog = Build(owner, title, body, kind, primaryText, secondaryText, extra);
        dialog.ShowDialog();
        // ShowDialog blocks until Close, so _accepted already holds its final value.
        return dialog._accepted;
    }
}
