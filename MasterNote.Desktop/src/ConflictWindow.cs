/*
 * Shows every column and row conflict of a comparison, grouped by master, with its starting,
 * latest and own versions side by side, and asks the user to pick one version per conflict. Each
 * conflict gets a combo box and a matching closure. On apply, the closures read the current
 * selections into a per-master resolution dictionary, and the window closes with that dictionary
 * as its result. Apply is refused while any combo box still shows its prompt entry.
 */
using Avalonia.Controls;
using Avalonia;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using MasterNote.Core;
using MasterNoteConflictSpike;
using MasterNoteDiffSpike;
using MasterNoteSchemaSpike;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MasterNote.Desktop;

public sealed class ConflictWindow : Window
{
    public ConflictWindow(Comparison comparison)
    {
        Title = "競合の解決";
        Width = 1000;
        Height = 650;
        DockPanel root = new() { Margin = new Thickness(18) };
        StackPanel body = new() { Spacing = 14 };
        List<Action<Dictionary<string, ConflictResolution>>> choices = [];
        foreach (MasterComparison master in comparison.Masters)
        {
            body.Children.Add(new TextBlock { Text = master.MasterId, FontSize = 20 });
            foreach (var conflict in master.Columns)
            {
                ComboBox picker = Add(body, "列：" + (conflict.Mine?.DisplayLabel ?? conflict.Latest?.DisplayLabel ?? conflict.ColumnId) + " / " + conflict.Reason, Describe(conflict.Base), Describe(conflict.Latest), Describe(conflict.Mine));
                // The picker is read at apply time, not when the closure is built. Index 1 takes
                // Base, 2 takes Latest, and any other index takes Mine. After the apply check,
                // that other index can only be 3.
                choices.Add(result => result[master.MasterId].Columns[conflict.ColumnId] = picker.SelectedIndex == 1 ? conflict.Base : picker.SelectedIndex == 2 ? conflict.Latest : conflict.Mine!);
            }
            foreach (var conflict in master.Rows)
            {
                ComboBox picker = Add(body, "行：" + conflict.RowId + " / " + conflict.Reason, Describe(conflict.Base), Describe(conflict.Latest), Describe(conflict.Mine));
                choices.Add(result => result[master.MasterId].Rows[conflict.RowId] = picker.SelectedIndex == 1 ? conflict.Base : picker.SelectedIndex == 2 ? conflict.Latest : conflict.Mine!);
            }
        }
        TextBlock error = new();
        Button apply = new() { Name = "ApplyConflicts", Content = "選択を適用" };
        apply.Click += (_, _) =>
        {
            // Index 0 is the prompt entry, and -1 means nothing is selected. Either one blocks
            // apply, so every conflict needs an explicit choice.
            if (body.Children.OfType<ComboBox>().Any(p => p.SelectedIndex <= 0)) { error.Text = "すべての競合を明示的に選択してください。"; return; }
            // Each master starts with an empty resolution, so every closure finds its master's key
            // when it writes.
            Dictionary<string, ConflictResolution> result = comparison.Masters.ToDictionary(m => m.MasterId, _ => new ConflictResolution([], []));
            foreach (var choice in choices) choice(result);
            Close(result);
        };
        var footer = new StackPanel { Spacing = 8 };
        footer.Children.Add(error); footer.Children.Add(apply);
        // The footer is added before the scroll viewer. The DockPanel docks it at the bottom, and
        // the last child fills the remaining space.
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        root.Children.Add(new ScrollViewer { Content = body });
        Content = root;
    }

    private static ComboBox Add(StackPanel panel, string title, string baseline, string latest, string mine)
    {
        panel.Children.Add(new TextBlock { Text = title, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = "開始時：" + baseline + "\n最新版：" + latest + "\n自分：" + mine, TextWrapping = TextWrapping.Wrap });
        // The item order must match the index-to-version mapping used by the closures.
        ComboBox combo = new() { ItemsSource = new[] { "選択してください", "開始時を採用", "最新版を採用", "自分を採用" }, SelectedIndex = 0 };
        panel.Children.Add(combo);
        return combo;
    }

    /// <summary>
    /// A null Default shows the "none" text, while a Default with a null Raw shows NULL.
    /// </summary>
    private static string Describe(Column? c) => c is null ? "列なし（削除）" : $"{c.DisplayLabel} / {c.Type} / 桁数{c.Size} / 小数{c.Scale} / {(c.Nullable ? "NULL可" : "必須")} / 既定値:{c.Default?.Raw ?? (c.Default is not null ? "NULL" : "なし")}";
    /// <summary>
    /// Values whose Kind is "default" show the database-default label instead of a value.
    /// </summary>
    private static string Describe(Row? row) => row is null ? "行なし（削除）" : string.Join("、", row.Values.Select(pair => pair.Key + "=" + (pair.Value.Kind == "default" ? "DB既定値" : pair.Value.Raw ?? "NULL")));
}
