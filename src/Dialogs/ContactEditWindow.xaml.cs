/*
 * Collects a remote contact's ID, name and optional MAC in a modal window, exposing them through
 * read-only properties only after a successful save. The constructor localizes the labels,
 * pre-fills the fields, locks the ID when editing and picks the initial focus. Save validates the
 * input and sets DialogResult true only for a nine-digit ID and a non-blank name; otherwise it
 * shows an inline error and leaves the window open. The properties stay empty unless the result is
 * true.
 */
using System.Linq;
using System.Windows;
using System.Windows.Input;
using BranoMex;
using System.Windows.Controls;

namespace BranoMex.Dialogs;

/// <summary>
/// Add/edit a remote-contacts entry. MAC is optional.
/// </summary>
public partial class ContactEditWindow : Window
{
    /// <summary>Entered remote ID; set when the entry is saved.</summary>
    public string PartnerId { get; private set; } = string.Empty;
    public string ContactName { get; private set; } = string.Empty;
    public string MacAddress { get; private set; } = string.Empty;

    public ContactEditWindow(bool isEdit, string? id, string? name, string? mac)
    {
        InitializeComponent();

        var loc = Localization.Instance;
        TitleText.Text = loc.T(isEdit ? "Contacts_EditLabel" : "Contacts_AddLabel");
        IdLabel.Text = loc.T("Contacts_IdLabel");
        NameLabel.Text = loc.T("Contacts_NameLabel");
        MacLabel.Text = loc.T("Contacts_MacLabel");
        MacBox.ToolTip = loc.T("Contacts_MacHint");
        SaveButton.Content = loc.T("Contacts_SaveButton");
        CancelButton.Content = loc.T("Cancel");

        IdBox.Text = id ?? string.Empty;
        IdBox.IsReadOnly = isEdit;   // The id cannot be changed when editing.
        NameBox.Text = name ?? string.Empty;
        MacBox.Text = mac ?? string.Empty;

        TitleText.MouseLeftButtonDown += (_, e) =>
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                try { DragMove(); }
                catch { /* DragMove throws if the button already let go — harmless */ }
            }
        };
        Loaded += (_, _) =>
        {
            // Only an add with no pre-filled ID focuses the ID box; an edit, or an add that
            // already has an ID, lands on the name box with its text selected.
            var focus = !isEdit && string.IsNullOrWhiteSpace(id) ? (Control)IdBox : NameBox;
            focus.Focus();
            if (focus is TextBox tb) tb.SelectAll();
        };
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        var loc = Localization.Instance;

        // Only spaces are removed inside the ID, so "123 456 789" becomes "123456789" and passes,
        // while an inner tab stays and fails the digit check.
        var id = IdBox.Text.Replace(" ", "").Trim();
        if (id.Length != 9 || !id.All(char.IsAsciiDigit))
        {
            ShowError(loc.T("Contacts_InvalidId"));
            IdBox.Focus();
            return;
        }

        var name = NameBox.Text.Trim();
        if (name.Length == 0)
        {
            ShowError(loc.T("Contacts_NameRequired"));
            NameBox.Focus();
            return;
        }

        PartnerId = id;
        ContactName = name;
        // The MAC is only trimmed, never validated, and may be empty.
        MacAddress = MacBox.Text.Trim();
        DialogResult = true;
    }

    /// <summary>
    /// Setting DialogResult closes the window, so Cancel needs no explicit Close.
    /// </summary>
    private void CancelButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void ShowError(string text)
    {
        ErrorText.Text = text;
        ErrorText.Visibility = Visibility.Visible;
    }
}
