/*
 * Builds the plug-in's settings screen in the constructor. It checks the radio button of the
 * current rev-lights version. By reflection over VroomPluginSettings, it adds a bound check box or
 * text box for each bool or int setting and a colour box for each property ending in "Custom". It
 * then shows the update state. The buttons check for updates, install a dashboard with progress,
 * or open a plug-in's installer or manual, and each action ends with ShowUpdates to refresh the
 * status text and lists.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using VroomDash.Core.Update;
using VroomDash.Settings;

namespace VroomDash.UI
{
    /// <summary>
    /// Settings screen of the plug-in: rev lights, the published settings, the custom colours and
    /// the updates.
    /// </summary>
    public partial class SettingsControlDemo : UserControl
    {
        public Core.VroomDash Plugin { get; }

        public SettingsControlDemo(Core.VroomDash plugin)
        {
            Plugin = plugin;
            InitializeComponent();

            (Plugin.GetCurrentRevLightsVersion() == 2 ? RevLights2 : RevLights1).IsChecked = true;

            // One row per on/off or number setting; each change is saved at once.
            foreach (var property in typeof(VroomPluginSettings).GetProperties()
                         .Where(p => p.PropertyType == typeof(bool) || p.PropertyType == typeof(int))
                         .Where(p => p.Name != nameof(VroomPluginSettings.SelectedRevLights)))
            {
                // The binding path is the property name, read from Plugin.Settings. IsChecked and
                // TextBox.Text bind two-way by default.
                var binding = new Binding(property.Name) { Source = Plugin.Settings };
                if (property.PropertyType == typeof(bool))
                {
                    var checkBox = new CheckBox { Content = property.Name, Margin = new Thickness(0, 2, 0, 2) };
                    checkBox.SetBinding(ToggleButton.IsCheckedProperty, binding);
                    // ToggleButton changes IsChecked, which writes through the binding, before it
                    // raises Click, so the save sees the new value.
                    checkBox.Click += (s, e) => Plugin.SaveSettings();
                    SettingsPanel.Children.Add(checkBox);
                }
                else
                {
                    var textBox = new TextBox { Width = 80 };
                    textBox.SetBinding(TextBox.TextProperty, binding);
                    // If the text does not convert to an int, the binding does not update the
                    // source, so this save keeps the previous value.
                    textBox.LostFocus += (s, e) => Plugin.SaveSettings();
                    SettingsPanel.Children.Add(Row(property.Name, textBox));
                }
            }

            // One colour box per custom colour (names ending in DayCustom or NightCustom).
            foreach (var property in typeof(VroomPluginSettings).GetProperties().Where(p => p.Name.EndsWith("Custom")))
            {
                var colorControl = new CustomColorControl { Plugin = Plugin, CustomColorPropertyName = property.Name };
                // The colour text is set once rather than bound, so it shows the value from when
                // the screen was built; "as string" gives null for a property that is not a
                // string.
                colorControl.HexColorTextBox.Text = property.GetValue(Plugin.Settings) as string;
                ColorsPanel.Children.Add(Row(property.Name, colorControl));
            }

            ShowUpdates();
        }

        private static StackPanel Row(string label, UIElement control)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
            // The fixed label width of 260 lines the controls up in one column.
            row.Children.Add(new TextBlock { Text = label, Width = 260, VerticalAlignment = VerticalAlignment.Center });
            row.Children.Add(control);
            return row;
        }

        private void RevLights_Checked(object sender, RoutedEventArgs e)
        {
            // The button's Tag must hold an integer string, because int.Parse throws otherwise.
            Plugin?.SetRevLightsVersion(int.Parse((string)((RadioButton)sender).Tag));
        }

        private async void CheckUpdates_Click(object sender, RoutedEventArgs e)
        {
            UpdateStatus.Text = "Checking...";
            await Plugin.UpdateManager.FetchManifestAsync();
            await Plugin.UpdateManager.FetchPatchNotesAsync();
            ShowUpdates();
        }

        /// <summary>
        /// A dashboard is downloaded and installed; a plug-in opens its installer, or else its
        /// manual.
        /// </summary>
        private async void Component_Click(object sender, RoutedEventArgs e)
        {
            // Each list item's DataContext is the ComponentState it shows. A non-dashboard
            // component prefers its installer URL over its manual, and UseShellExecute opens the
            // URL with the system's default handler.
            var component = (ComponentState)((Button)sender).DataContext;
            if (component.Type != "dashboard")
            {
                string url = component.InstallerUrl ?? component.ManualUrl;
                if (!string.IsNullOrEmpty(url))
                    Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                return;
            }

            UpdateStatus.Text = $"Installing {component.Name}...";
            // Progress<int> captures the UI thread's context here, so each report can safely set
            // UpdateStatus.
            var progress = new Progress<int>(p => UpdateStatus.Text = $"Installing {component.Name}... {p}%");
            bool installed = await Plugin.UpdateManager.DownloadComponentAsync(component, progress);
            if (installed)
                Plugin.UpdateManager.CommitInstalledVersion(component);
            ShowUpdates();
            // The install's own outcome, not an error left by an earlier download.
            UpdateStatus.Text = installed ? $"{component.Name} installed" : $"{component.Name} could not be installed";
        }

        private void ShowUpdates()
        {
            var updates = Plugin.UpdateManager;
            // The last error, if any, takes precedence over the manifest state.
            UpdateStatus.Text = updates.LastError ?? (updates.ManifestLoaded ? "Manifest loaded" : "Not checked yet");
            // Clearing the source first makes the list rebuild its items even when Components is
            // the same collection instance, because assigning the same value raises no change.
            ComponentsList.ItemsSource = null;
            ComponentsList.ItemsSource = updates.Components;
            PatchNotesList.ItemsSource = updates.PatchNotes;
        }
    }
}
