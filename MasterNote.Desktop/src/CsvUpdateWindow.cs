/*
 * Shows a dialog for choosing how to read a CSV or TSV update file: delimiter, encoding, header
 * row and NULL token, starting from the existing settings. The form values are merged into a copy
 * of those settings and handed to the update callback. The dialog closes with true only if that
 * callback returns without throwing. If it throws, the dialog stays open and shows the error;
 * Cancel closes with false.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using MasterNote.Core;

namespace MasterNote.Desktop;

public sealed class CsvUpdateWindow : Window
{
    public CsvUpdateWindow(string sourceName, CsvInputSettings settings, Action<CsvInputSettings> update)
    {
        Title = "CSV更新の読込設定";
        Width = 610;
        Height = 510;
        MinWidth = 480;
        MinHeight = 460;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var content = new StackPanel { Margin = new Thickness(20), Spacing = 12 };
        content.Children.Add(new TextBlock { Text = "更新ファイル：" + Path.GetFileName(sourceName), TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        content.Children.Add(new TextBlock { Text = "今回のファイルに合わせて指定してください。主キーが同じ行は更新し、新しい行は追加します。CSVにない行は残します。", TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        // Comma is preselected only when the file name does not end in .tsv and the saved
        // delimiter is not a tab; otherwise tab is preselected, so "data.tsv" opens as TSV even if
        // the settings say comma.
        var separator = new ComboBox { Name = "UpdateSeparator", ItemsSource = new[] { "カンマ区切り（CSV）", "タブ区切り（TSV）" }, SelectedIndex = !Path.GetExtension(sourceName).Equals(".tsv", StringComparison.OrdinalIgnoreCase) && settings.Delimiter != '\t' ? 0 : 1 };
        var encoding = new ComboBox { Name = "UpdateEncoding", ItemsSource = new[] { "UTF-8", "Windows日本語（CP932）" }, SelectedIndex = settings.Cp932 ? 1 : 0 };
        var header = new CheckBox { Name = "UpdateHasHeader", Content = "1行目は見出し", IsChecked = settings.HasHeader };
        var nullToken = new TextBox { Name = "UpdateNullToken", Text = settings.NullToken, PlaceholderText = "指定しない場合は空欄も文字列" };
        content.Children.Add(new TextBlock { Text = "区切り文字" });
        content.Children.Add(separator);
        content.Children.Add(new TextBlock { Text = "文字コード" });
        content.Children.Add(encoding);
        content.Children.Add(header);
        content.Children.Add(new TextBlock { Text = "NULLを表す文字" });
        content.Children.Add(nullToken);
        var error = new TextBlock { Name = "UpdateError", Foreground = Avalonia.Media.Brush.Parse("#B42318"), TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        content.Children.Add(error);
        var save = new Button { Name = "UpdateCsv", Content = "この設定で案件のレコードを更新" };
        save.Click += (_, _) =>
        {
            try
            {
                // The with-expression copies the incoming settings, so any members not set here
                // keep their previous values. An empty NULL box becomes null rather than an empty
                // token, and an unset checkbox counts as no header.
                update(settings with { Delimiter = separator.SelectedIndex == 1 ? '\t' : ',', Cp932 = encoding.SelectedIndex == 1, HasHeader = header.IsChecked ?? false, NullToken = string.IsNullOrEmpty(nullToken.Text) ? null : nullToken.Text });
                // This is reached only when update returned normally, so a true result means the
                // records were updated.
                Close(true);
            }
            catch (Exception exception)
            {
                // The window stays open so the user can change a setting and try again with the
                // same file.
                error.Text = "ファイルと読込設定を確認してください。\n" + UserNotifications.ErrorText(exception.Message);
            }
        };
        var cancel = new Button { Content = "取消" };
        cancel.Click += (_, _) => Close(false);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        actions.Children.Add(save);
        actions.Children.Add(cancel);
        content.Children.Add(actions);
        Content = new ScrollViewer { Content = content };
    }
}
