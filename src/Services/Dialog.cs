using System.Windows;
using BranoMex.Dialogs;

namespace BranoMex.Services;

/// <summary>
/// The static front of <see cref="AppDialog"/> that the windows call: a two-button question, and
/// one-button messages whose button text comes from <see cref="Localization"/>.
/// </summary>
public static class Dialog
{
    /// <summary>Asks a question; true only when the user presses the primary button.</summary>
    public static bool Confirm(string title, string body, string primaryText, string secondaryText, DialogKind kind, Window? owner)
    {
        return AppDialog.Show(owner, title, body, kind, primaryText, secondaryText);
    }

    /// <summary>Shows an information message.</summary>
    public static void Info(string title, string body, Window? owner)
    {
        Message(owner, title, body, DialogKind.Info, null);
    }

    /// <summary>Shows a warning.</summary>
    public static void Warn(string title, string body, Window? owner)
    {
        Message(owner, title, body, DialogKind.Warning, null);
    }

    /// <summary>Shows an error as a top-level window of its own (App reports faults through it).</summary>
    public static void Error(string title, string body)
    {
        Message(null, title, body, DialogKind.Error, null);
    }

    /// <summary>Shows an information message with extra content below the body.</summary>
    public static void InfoWithContent(string title, string body, UIElement content, Window? owner)
    {
        Message(owner, title, body, DialogKind.Info, content);
    }

    private static void Message(Window? owner, string title, string body, DialogKind kind, object? extra)
    {
        AppDialog.Show(owner, title, body, kind, Localization.Instance.T("Dialog_Close"), null, extra);
    }
}
