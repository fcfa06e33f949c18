/*
 * Builds a labelled combo box for each GameSettings field, fills the boxes from the game folder's
 * saved values, and writes the selections back. Select fills every box and selects the matching
 * choice, adding a Custom item when the stored value is not offered. The loading flag stops these
 * programmatic selections from marking the panel dirty. Refresh reloads whenever the launcher's
 * destination differs from the loaded folder, then sets which controls are enabled; Save reads
 * each box's Tag and reloads the profile afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace lollipop;

sealed class GraphicsSettings
{
  readonly Launcher launcher;
  internal readonly Dictionary<string, ComboBox> Controls = [];
  GameSettings profile;
  string folder;
  bool loading;
  internal bool Dirty;

  internal GraphicsSettings(Launcher launcher)
  {
    this.launcher = launcher;
    var fields = launcher.Find<StackPanel>("SettingsFields");
    foreach (var field in GameSettings.Fields)
    {
      // Headings go before these two fields, so their position in GameSettings.Fields decides
      // where the Display and Graphics sections begin.
      if (field.Name is "window_size" or "resolution_scale")
        fields.Children.Add(new TextBlock
        {
          Text = field.Name == "window_size" ? "Display" : "Graphics",
          FontSize = 18,
          FontWeight = FontWeights.SemiBold,
          Margin = new(0, 8, 0, 20)
        });
      var row = new Grid { Margin = new(0, 0, 0, 18) };
      row.ColumnDefinitions.Add(new());
      row.ColumnDefinitions.Add(new ColumnDefinition { Width = new(260) });
      var text = new StackPanel
      {
        Margin = new(0, 0, 20, 0),
        VerticalAlignment = VerticalAlignment.Center
      };
      text.Children.Add(new TextBlock { Text = field.Label, FontWeight = FontWeights.SemiBold });
      text.Children.Add(new TextBlock
      {
        Text = field.Help,
        Foreground = (Brush)launcher.Window.FindResource("Muted"),
        FontSize = 12,
        TextWrapping = TextWrapping.Wrap,
        Margin = new(0, 5, 0, 0)
      });
      var selector = new ComboBox
      {
        VerticalAlignment = VerticalAlignment.Center,
        ToolTip = field.Help
      };
      AutomationProperties.SetName(selector, field.Label);
      selector.SelectionChanged += (_, _) =>
      {
        // Skipped while Select or Reload fill the boxes, so only the user's own picks count as
        // unsaved changes.
        if (loading) return;
        Dirty = true;
        Status("Unsaved changes. Save settings or press Play to apply them.");
        Refresh(launcher.Destination, launcher.Busy);
      };
      Grid.SetColumn(selector, 1);
      row.Children.Add(text);
      row.Children.Add(selector);
      fields.Children.Add(row);
      Controls.Add(field.Name, selector);
    }
    launcher.Find<Button>("SaveSettings").Click += (_, _) => Save();
    launcher.Find<Button>("ReloadSettings").Click += (_, _) => Reload();
    launcher.Find<Button>("RecommendedSettings").Click += (_, _) =>
    {
      // Every field gets its Default, except swap_post_effect, which gets "fxaa".
      Select(GameSettings.Fields.ToDictionary(
        field => field.Name,
        field => field.Name == "swap_post_effect" ? "fxaa" : field.Default));
      Dirty = true;
      Status("Recommended settings selected. Save settings or press Play to apply them.");
      Refresh(launcher.Destination, launcher.Busy);
    };
    Reload();
  }

  void Status(string message)
  {
    launcher.Find<TextBlock>("SettingsStatus").Text = message;
  }

  void Select(IDictionary<string, string> values)
  {
    loading = true;
    foreach (var field in GameSettings.Fields)
    {
      var box = Controls[field.Name];
      box.Items.Clear();
      foreach (var choice in field.Choices)
      {
        // Each choice is "tag|label": "a|B" stores Tag "a" and shows "B".
        var bits = choice.Split('|');
        box.Items.Add(new ComboBoxItem { Tag = bits[0], Content = bits[1] });
      }
      var selected = box.Items.Cast<ComboBoxItem>()
        .FirstOrDefault(item => (string)item.Tag == values[field.Name]);
      // A stored value outside the choices stays selectable as "x / Custom", so saving keeps it.
      if (selected is null)
      {
        selected = new()
        {
          Tag = values[field.Name],
          Content = values[field.Name] + " / Custom"
        };
        box.Items.Add(selected);
      }
      box.SelectedItem = selected;
    }
    loading = false;
  }

  internal void Reload()
  {
    folder = launcher.Destination;
    // Cleared first so a failed load leaves Refresh disabling the fields and the Save and
    // Recommended buttons.
    profile = null;
    loading = true;
    // Cleared under the loading flag so the resulting SelectionChanged events do not set Dirty.
    foreach (var box in Controls.Values) box.Items.Clear();
    loading = false;
    Dirty = false;
    try
    {
      if (Installer.Ready(folder) || GameUpdate.CanUpdate(folder))
      {
        profile = GameSettings.Load(folder);
        Select(profile.Values);
        Status("Changes apply on the next launch. Your audio and control settings are kept.");
      }
      else
      {
        Status("Locate an installed game to configure graphics and display.");
      }
    }
    catch (Exception error)
    {
      Status(error.Message);
    }
    Refresh(folder, launcher.Busy);
  }

  internal void Refresh(string destination, bool busy)
  {
    // A new destination discards unsaved picks for the old folder. Reload then calls back here
    // with matching folders, so this does not recurse.
    if (folder != destination)
    {
      Reload();
      return;
    }
    launcher.Find<StackPanel>("SettingsFields").IsEnabled = profile is not null && !busy;
    launcher.Find<Button>("SaveSettings").IsEnabled = profile is not null && Dirty && !busy;
    // Reload needs only a destination, so it stays usable when no profile loaded.
    launcher.Find<Button>("ReloadSettings").IsEnabled = destination is not null && !busy;
    launcher.Find<Button>("RecommendedSettings").IsEnabled = profile is not null && !busy;
  }

  internal bool Save()
  {
    // The result tells the caller whether anything was written.
    if (launcher.Busy || profile is null) return false;
    try
    {
      var values = Controls.ToDictionary(
        pair => pair.Key,
        pair => (string)((ComboBoxItem)pair.Value.SelectedItem).Tag);
      profile.Save(folder, Environment.ProcessPath, values);
      // Reloaded from disk so the next save starts from what was actually written.
      profile = GameSettings.Load(folder);
      Dirty = false;
      Status("Saved. These settings apply on the next launch.");
      Refresh(folder, false);
      return true;
    }
    catch (Exception error)
    {
      Status("Could not save settings. " + error.Message);
      return false;
    }
  }
}
