/*
 * Builds a table definition (a Master) either from the first record of a CSV file or, in new-table
 * mode, from columns the user adds by hand, then closes the dialog with a Workspace as its result.
 * AddColumn creates each column editor and registers a reader delegate in a shared list. The
 * create button calls every reader to collect Column values, key choices and generated-key
 * choices. In CSV mode the header must be read first, because creation throws while that list is
 * empty. Reading again clears and rebuilds both the list and the column panel.
 */
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using MasterNote.Core;
using MasterNoteCsvSpike;
using MasterNoteDiffSpike;
using MasterNoteIntegrationSpike;
using MasterNoteSchemaSpike;
using MasterNoteSqlSpike;
using CoreGeneratedKey = MasterNote.Core.GeneratedKey;

namespace MasterNote.Desktop
{
    public sealed class CsvCreateWindow : Window
    {
        /// <summary>
        /// bytes is decoded only in CSV mode, by Read and by CreateFromCsv. publicKey is passed to
        /// the resulting Workspace in both modes.
        /// </summary>
        public CsvCreateWindow(byte[] bytes, string publicKey, string? sourceName = null, bool newTable = false)
        {
            Title = (newTable ? "新規TBLの定義を作成" : "CSVからマスタを作成") + (sourceName == null ? "" : " — " + sourceName);
            Width = 900; Height = 700;
            var root = new DockPanel { Margin = new Thickness(18) };
            var panel = new StackPanel { Spacing = 8 };
            var table = new TextBox { Name = "TableName", PlaceholderText = "テーブル名（SQLで使う名前）" };
            var cp932 = new CheckBox { Content = "文字コードをWindows日本語（CP932）にする" };
            var tab = new CheckBox { Content = "タブ区切り" };
            var hasHeader = new CheckBox { Content = "1行目は見出し", IsChecked = true };
            var nullToken = new TextBox { PlaceholderText = "NULL識別文字（指定しない場合は空欄も文字列）" };
            var columnsPanel = new StackPanel { Spacing = 8 };
            // Holds one delegate per column editor, in display order. This order becomes the
            // column order of the Master and of the CSV settings' column ids. Removing a delegate
            // removes that column from the result.
            var readers = new List<Func<(Column Column, bool Key, bool IsGenerated, bool Match)>>();
            var error = new TextBlock { Name = "CreateError", TextWrapping = Avalonia.Media.TextWrapping.Wrap, Foreground = Avalonia.Media.Brush.Parse("#B42318") };
            var tableLabel = new TextBlock { Text = "テーブル名（必須）" };
            // Keeps the original brush so a later edit can restore it after validation has painted
            // the box red.
            var tableBorder = table.BorderBrush;
            // Any text change clears the red highlight, the label colour and the message left by a
            // failed create.
            table.PropertyChanged += (_, change) => { if (change.Property == TextBox.TextProperty) { table.BorderBrush = tableBorder; tableLabel.Foreground = Avalonia.Media.Brushes.Black; error.Text = ""; } };
            var read = new Button { Name = "ReadHeader", Content = "見出しを読み込んで列を設定" };
            read.Click += (_, _) =>
            {
                // On success the error block is reused as guidance, since column types are not
                // inferred from the data.
                try { Read(); error.Text = "列型は内容から推測しません。型・桁数・主キーを明示してください。JSON保存型は標準（MySQL JSON、PostgreSQL JSONB、Oracle CLOB）です。"; }
                catch (Exception exception) { error.Text = UserNotifications.ErrorText(exception.Message); UserNotifications.Show(this, "入力を確認してください", error.Text, true); }
            };
            var create = new Button { Name = "Create", Content = newTable ? "定義を確認して案件へ追加" : "取込内容を確認して作成" };
            create.Click += (_, _) =>
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(table.Text))
                    {
                        table.BorderBrush = Avalonia.Media.Brush.Parse("#B42318");
                        tableLabel.Foreground = table.BorderBrush;
                        table.Focus();
                        throw new InvalidDataException("テーブル名を入力してください。画面上部の『テーブル名（必須）』に、SQLで使用する名前を入力します。");
                    }
                    // The \A and \z anchors cover the whole string, so a trailing newline also
                    // fails. For example, "product_master" passes while "1table" and "item-code"
                    // are rejected.
                    if (!Regex.IsMatch(table.Text, @"\A[A-Za-z_][A-Za-z0-9_]*\z"))
                    {
                        table.BorderBrush = Avalonia.Media.Brush.Parse("#B42318");
                        tableLabel.Foreground = table.BorderBrush;
                        table.Focus();
                        throw new InvalidDataException("テーブル名は半角英字または _ で始め、半角英数字と _ で入力してください。例：product_master");
                    }
                    if (readers.Count == 0) throw new InvalidDataException("先に見出しを読み込んでください");
                    // Each reader runs once here, so every later query works on the same snapshot
                    // of the controls.
                    var entries = readers.Select(read => read()).ToArray();
                    var cols = entries.Select(d => d.Column).ToArray();
                    var keys = entries.Where(d => d.Key).Select(d => d.Column.Id).ToArray();
                    // For every Db value, maps each json column's id to that database's storage
                    // type: json for MySQL, jsonb for PostgreSQL, clob for any other. With no json
                    // columns, each inner dictionary is empty.
                    var jsonLiterals = System.Enum.GetValues<Db>().ToDictionary(db => db, db => cols.Where(c => c.Type == "json").ToDictionary(c => c.Id, _ => db == Db.MySQL ? "json" : db == Db.PostgreSQL ? "jsonb" : "clob"));
                    var generatedKeys = entries.Where(d => d.IsGenerated).ToArray();
                    if (generatedKeys.Length > 1) throw new InvalidDataException("DB採番キーは1列を指定してください");
                    // Columns marked Match are collected even when no generated key is set, but
                    // they are used only when one exists.
                    var generatedKey = generatedKeys.Length == 0 ? null : new CoreGeneratedKey(generatedKeys[0].Column.Id, entries.Where(d => d.Match).Select(d => d.Column.Id).ToArray());
                    // The Master gets a fresh id in "N" format (32 hex digits, no hyphens). The
                    // name was already checked to be non-empty.
                    var master = new Master(Guid.NewGuid().ToString("N"), table.Text ?? "", keys, new(cols, []), jsonLiterals, generatedKey);
                    // An empty null token means none is set. The column ids are passed in the same
                    // order as cols.
                    var settings = new CsvInputSettings(cp932.IsChecked == true, string.IsNullOrEmpty(nullToken.Text) ? null : nullToken.Text, tab.IsChecked == true ? '\t' : ',', hasHeader.IsChecked == true, cols.Select(c => c.Id).ToArray());
                    // In new-table mode the CSV bytes and settings are ignored, and a workspace
                    // document holding only this master is built. Otherwise CreateFromCsv imports
                    // the bytes. Close hands the Workspace back as the dialog result.
                    Close(newTable
                        ? new Workspace(new WorkspaceDocument(1, Guid.NewGuid().ToString("N"), [master], [], [], null, null, null, 10, null, "workspace", null, null, null), publicKey)
                        : Workspace.CreateFromCsv(Guid.NewGuid().ToString("N"), master, bytes, settings, publicKey));
                }
                catch (Exception exception) { error.Text = UserNotifications.ErrorText(exception.Message); UserNotifications.Show(this, "入力を確認してください", error.Text, true); }
            };
            foreach (var control in new Control[] { new TextBlock { Text = newTable ? "テーブル名と列を設定し、主キーを選んで案件に追加します。" : "見出しの有無と列対応を指定して取り込みます。主キーは複数選択できます。" }, tableLabel, table, cp932, tab, hasHeader, nullToken, read, error }) panel.Children.Add(control);
            if (newTable)
            {
                // 列定義を自分で編集する。CSVのエンコードや区切りとは無関係。
                foreach (Control control in new Control[] { cp932, tab, hasHeader, nullToken, read }) control.IsVisible = false;
                // New-table mode starts with one column named column1, which matches the counter's
                // starting value of 1.
                AddColumn("column1");
                var add = new Button { Content = "列を追加" };
                // The number counts every column added, so a removed column's name is not given
                // again.
                var added = 1;
                // Pre-increment means the first click adds column2, then column3, and so on.
                add.Click += (_, _) => AddColumn("column" + ++added);
                panel.Children.Add(add);
            }
            DockPanel.SetDock(panel, Dock.Top);
            root.Children.Add(panel);
            DockPanel.SetDock(create, Dock.Bottom);
            root.Children.Add(create);
            // Added last, so it fills the space left between the top panel and the bottom button.
            root.Children.Add(new ScrollViewer { Content = columnsPanel });
            Content = root;

            // Uses the current CP932 and tab settings, and reads only the first record. Without a
            // header, names come from the cell count: a first record of 3 cells gives column1,
            // column2 and column3. Clearing readers and panels together keeps the two aligned.
            void Read()
            {
                var document = Csv.Parse(Csv.Decode(bytes, cp932.IsChecked == true), tab.IsChecked == true ? '\t' : ',');
                var first = document.Records.FirstOrDefault() ?? throw new InvalidDataException("CSVが空です");
                readers.Clear();
                columnsPanel.Children.Clear();
                var headings = hasHeader.IsChecked == true ? first.Cells : Enumerable.Range(1, first.Cells.Length).Select(i => "column" + i).ToArray();
                foreach (var heading in headings) AddColumn(heading);
            }

            void AddColumn(string heading)
            {
                const int defaultTextSize = 100;
                const decimal decimalPrecision = 10;
                var name = new TextBox { Text = heading, PlaceholderText = "物理名（SQLで使う列名）" };
                // The name suffix is the number of readers registered before this column.
                var logicalName = new TextBox { Name = "LogicalName" + readers.Count, PlaceholderText = "論理名（画面に表示する名前・任意）" };
                var type = new ComboBox { Name = "Type" + readers.Count, ItemsSource = new[] { "text", "decimal", "longtext", "date", "datetime", "flag", "json" }, SelectedIndex = 0 };
                var size = new NumericUpDown { Name = "Size" + readers.Count, Minimum = 1, Maximum = 100000000, Value = defaultTextSize };
                var scale = new NumericUpDown { Name = "Scale" + readers.Count, Minimum = 0, Maximum = 38, Value = 0 };
                var key = new CheckBox { Name = "Key" + readers.Count, Content = "主キー" };
                var required = new CheckBox { Content = "必須" };
                var computed = new CheckBox { Name = "Computed" + readers.Count, Content = "既存の計算生成列（閲覧専用）" };
                var generated = new CheckBox { Name = "Generated" + readers.Count, Content = "DB採番キー" };
                var match = new CheckBox { Name = "Match" + readers.Count, Content = "採番結果の照合列" };
                var flags = new ComboBox { Name = "Flags" + readers.Count, ItemsSource = new[] { "01", "YN" }, SelectedIndex = 0 };
                // Generated once per column and kept across reader calls. This id, not the
                // editable name, keys the json map and the settings.
                var id = Guid.NewGuid().ToString("N");
                var entry = new StackPanel { Spacing = 4 };
                entry.Children.Add(new TextBlock { Text = "物理名（SQLで使う列名）" }); entry.Children.Add(name); entry.Children.Add(logicalName);
                var sizeField = FieldPanel("長さ", size);
                var scaleField = FieldPanel("小数桁数", scale);
                var flagField = FieldPanel("チェック時／未チェック時", flags);
                var options = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8 };
                foreach (var control in new Control[] { FieldPanel("型", type), sizeField, scaleField, flagField, key, required }) options.Children.Add(control);
                // Text length and decimal precision are remembered separately, with defaults of
                // 100 and 10, so switching types does not lose either value.
                string? lastKind = null;
                decimal? textSize = defaultTextSize;
                decimal? numericSize = decimalPrecision;
                // Saves the size under the previous kind, then restores the size for the new kind.
                // For example, text set to 50 and switched to decimal shows 10; switching back to
                // text shows 50. Other kinds hide the size field without changing it. The
                // generated-key option is shown only for decimal and is unchecked for any other
                // kind.
                void Type(object? _ = null, SelectionChangedEventArgs? __ = null)
                {
                    var kind = type.SelectedItem?.ToString();
                    if (lastKind == "text") textSize = size.Value;
                    if (lastKind == "decimal") numericSize = size.Value;
                    if (kind == "text") size.Value = textSize;
                    if (kind == "decimal") size.Value = numericSize;
                    lastKind = kind;
                    sizeField.IsVisible = size.IsVisible = kind is "text" or "decimal";
                    scale.IsVisible = scaleField.IsVisible = kind == "decimal";
                    flags.IsVisible = flagField.IsVisible = kind == "flag";
                    ((TextBlock)sizeField.Children[0]).Text = kind == "decimal" ? "精度（全体の桁数）" : "長さ";
                    generated.IsVisible = kind == "decimal";
                    if (kind != "decimal") generated.IsChecked = false;
                }
                type.SelectionChanged += Type;
                // The first call has lastKind null, so it only saves nothing and applies the
                // layout for text.
                Type();
                entry.Children.Add(options);
                columnsPanel.Children.Add(entry);
                var extras = new WrapPanel();
                foreach (var control in new Control[] { computed, generated, match })
                {
                    control.Margin = new Thickness(0, 0, 12, 4);
                    extras.Children.Add(control);
                }
                entry.Children.Add(extras);
                // A generated column always counts as a key, and keys are never nullable. Size is
                // truncated to int, or 0 if empty. Scale is kept only for decimal, and non-flag
                // types get "01" as flag values. A blank logical name becomes null, otherwise it
                // is trimmed.
                Func<(Column Column, bool Key, bool IsGenerated, bool Match)> reader = () =>
                {
                    var isGenerated = generated.IsChecked == true;
                    var declaredType = type.SelectedItem?.ToString() ?? "text";
                    var isKey = key.IsChecked == true || isGenerated;
                    var nullable = required.IsChecked != true && !isKey;
                    var logicalText = string.IsNullOrWhiteSpace(logicalName.Text) ? null : logicalName.Text.Trim();
                    return (new Column(id, name.Text ?? "", declaredType, (int)size.Value.GetValueOrDefault(), declaredType == "decimal" ? (int)scale.Value.GetValueOrDefault() : 0, nullable, null, computed.IsChecked == true, FlagValues: declaredType == "flag" ? flags.SelectedItem?.ToString() ?? "01" : "01", LogicalName: logicalText), isKey, isGenerated, match.IsChecked == true);
                };
                readers.Add(reader);
                // Only new-table mode hides the computed option and offers removal. Removal drops
                // both the delegate and the editor, so the result no longer includes that column.
                if (newTable)
                {
                    computed.IsVisible = false;
                    var remove = new Button { Content = "この列を外す" };
                    remove.Click += (_, _) => { readers.Remove(reader); columnsPanel.Children.Remove(entry); };
                    entry.Children.Add(remove);
                }
            }
        }
        /// <summary>
        /// Puts the label above the input as child 0. Type relies on that index to retitle the size
        /// field.
        /// </summary>
        internal static StackPanel FieldPanel(string label, Control input)
        {
            var panel = new StackPanel { Spacing = 4 };
            panel.Children.Add(new TextBlock { Text = label });
            panel.Children.Add(input);
            return panel;
        }
    }
}
