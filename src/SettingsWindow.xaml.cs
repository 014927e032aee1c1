/*
 * Borrows the given panels from a home panel, hosts them collapsed in this window, and shows one
 * at a time according to the list selection. Each list item's Tag holds its panel, so selection,
 * ShowSection and the close handler all find panels by reference. On close, every panel goes back
 * to the home panel and becomes visible again.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BranoMex
{
    /// <summary>
    /// Group selector for the settings hub.
    /// </summary>
    public partial class SettingsWindow
    {
        private readonly Panel _home;
        /// <summary>
        /// Records the moved panels in order, so that Closed can return exactly those panels to the
        /// home panel.
        /// </summary>
        private readonly List<FrameworkElement> _panels = new List<FrameworkElement>();

        public SettingsWindow(Panel home, IEnumerable<(string Name, FrameworkElement Panel)> sections, string title)
        {
            InitializeComponent();
            Title = title;
            _home = home;

            foreach (var (name, panel) in sections)
            {
                // Move from the home panel into this window for the visit,
                // collapsed until its section is selected.
                _home.Children.Remove(panel);
                panel.Visibility = Visibility.Collapsed;
                ContentHost.Children.Add(panel);
                _panels.Add(panel);

                SectionList.Items.Add(new ListBoxItem { Content = name, Tag = panel, Padding = new Thickness(10, 7, 10, 7) });
            }

            SectionList.SelectedIndex = 0;

            // Hand every panel back to the home panel.
            Closed += (_, _) =>
            {
                foreach (var panel in _panels)
                {
                    ContentHost.Children.Remove(panel);
                    panel.Visibility = Visibility.Visible;
                    // Returned panels are appended to the end of the home panel's children, so
                    // their earlier positions there are not restored.
                    _home.Children.Add(panel);
                }
            };

            // Escape closes the window.
            PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
        }

        /// <summary>Select the group containing <paramref name="panel"/>.</summary>
        public void ShowSection(FrameworkElement panel)
        {
            foreach (ListBoxItem item in SectionList.Items)
                if (ReferenceEquals(item.Tag, panel)) SectionList.SelectedItem = item;
        }

        private void SectionList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (SectionList.SelectedItem is not ListBoxItem item) return;

            foreach (var panel in _panels)
                panel.Visibility = ReferenceEquals(panel, item.Tag) ? Visibility.Visible : Visibility.Collapsed;

            // Content that is not a string leaves the title empty.
            SectionTitle.Text = item.Content as string ?? string.Empty;
        }
    }
}
