/*
 * Compares a CSV or TSV export of a real database table with the master data through the compare
 * callback, using the read settings chosen in the form. Each button press clears the earlier
 * difference list and rebuilds the summary and differences from the new result. Read or compare
 * errors go into the summary text instead of closing the window. The window only displays the
 * result; it writes nothing back.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using MasterNote.Core;

namespace MasterNote.Desktop;

public sealed class DbCsvCompareWindow : Window
{
    public DbCsvCompareWindow(string target, string path, Func<CsvInputSettings, DbCsvComparison> compare)
    {
        Title = "実DBのCSVと照合";
        Width = 1100;
        Height = 750;
        MinWidth = 750;
        MinHeight = 500;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new Thickness(20) };
        var top = new StackPanel { Spacing = 10 };
        top.Children.Add(new TextBlock { Text = "照合対象：" + target + "\nCSV：" + path + "\n対象テーブルの全行・全列を出力してください。見出しは物理列名・列順を合わせます。照合はデータを変更しません。", TextWrapping = TextWrapping.Wrap });
        // The delimiter is preselected from the file extension: .tsv means tab, anything else
        // means comma.
        var delimiter = new ComboBox { ItemsSource = new[] { "CSV（カンマ）", "TSV（タブ）" }, SelectedIndex = path.EndsWith(".tsv", StringComparison.OrdinalIgnoreCase) ? 1 : 0 };
        var encoding = new ComboBox { ItemsSource = new[] { "UTF-8", "CP932" }, SelectedIndex = 0 };
        var nullToken = new TextBox { Text = "\\N", PlaceholderText = "NULLを表す文字", Width = 130 };
        var options = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        options.Children.Add(delimiter); options.Children.Add(encoding);
        options.Children.Add(new TextBlock { Text = "NULL表現：", VerticalAlignment = VerticalAlignment.Center });
        options.Children.Add(nullToken);
        top.Children.Add(options);
        var summary = new TextBlock { Name = "DbCsvSummary", TextWrapping = TextWrapping.Wrap };
        var results = new StackPanel { Spacing = 8 };
        var compareButton = new Button { Name = "CompareDbCsv", Content = "このCSVで一致を確認" };
        compareButton.Click += (_, _) =>
        {
            // Old difference blocks are removed first so a failed or repeated comparison never
            // shows entries from the previous run.
            results.Children.Clear();
            try
            {
                // Only the encoding, NULL token and delimiter come from the form; the remaining
                // constructor arguments are fixed to true and null.
                var result = compare(new CsvInputSettings(encoding.SelectedIndex == 1, string.IsNullOrEmpty(nullToken.Text) ? null : nullToken.Text, delimiter.SelectedIndex == 1 ? '\t' : ',', true, null));
                // The status depends on the result. A full match shows 一致. A non-match with zero
                // differences shows the unchecked label, for example Matches false, 0 differences
                // and 3 unchecked cells. Any differences show 不一致.
                summary.Text = (result.Matches ? "一致" : result.Differences.Length == 0 ? "未確認項目あり" : "不一致") + "\n" + result.Target + $"\nマスタ：{result.ExpectedRows}件 / DB：{result.ActualRows}件 / 一致行：{result.MatchedRows}件 / 差分：{result.Differences.Length}件 / 未確認：{result.UncheckedCells}項目";
                // This note appears only when some cells could not be checked, whatever the status
                // line says.
                if (result.UncheckedCells > 0) results.Children.Add(new TextBlock { Text = "DB既定値・計算結果待ちの項目は値を確定できないため未確認です。実値を取り込んでから正式マスタと再照合してください。", TextWrapping = TextWrapping.Wrap });
                // Each difference gets its own block listing its kind, key, column, master value
                // and database value.
                foreach (var difference in result.Differences)
                    results.Children.Add(new Border
                    {
                        Padding = new Thickness(10),
                        Background = Brush.Parse("#FFF2D8"),
                        Child = new TextBlock { Text = $"{difference.Kind} / {difference.Key}\n項目：{difference.Column}\nマスタ：{difference.Expected}\nDB：{difference.Actual}", TextWrapping = TextWrapping.Wrap }
                    });
            }
            catch (Exception error) { summary.Text = "照合できません。CSVと読込設定を確認してください。\n" + UserNotifications.ErrorText(error.Message); }
        };
        top.Children.Add(compareButton);
        top.Children.Add(summary);
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);
        var close = new Button { Content = "閉じる", Margin = new Thickness(0, 12, 0, 0) };
        close.Click += (_, _) => Close();
        DockPanel.SetDock(close, Dock.Bottom);
        root.Children.Add(close);
        // The results viewer is added last so that, with the DockPanel filling from its last
        // child, it takes the space left between the top section and the close button.
        root.Children.Add(new ScrollViewer { Content = results });
        Content = root;
    }
}
