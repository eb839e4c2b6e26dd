/*
 * Opens a dialog that edits a date or date-time value as text, starting from the given value and
 * returning the result through the apply callback. The result is a date in yyyy-MM-dd form, or a
 * date, a space and a clock time, or null from the NULL button. Cancel closes without calling
 * apply.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using MasterNote.Core;

namespace MasterNote.Desktop;

public sealed class DateValueWindow : Window
{
    public DateValueWindow(string value, bool withTime, Action<string?> apply)
    {
        Title = withTime ? "日時を選択" : "日付を選択";
        Width = 470;
        Height = withTime ? 330 : 240;
        // The value is parsed with the invariant culture. If parsing fails, the picker starts at
        // today and the time box at midnight.
        var parsed = DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var current);
        var date = new CalendarDatePicker { Name = "InputDate", SelectedDate = parsed ? current.Date : DateTime.Today, PlaceholderText = "日付を選択" };
        // Trailing zeros and then a bare dot are trimmed. For example, 09:30:00.500000 becomes
        // 09:30:00.5, and 10:00:00.000000 becomes 10:00:00 because the dot stops the zero trim.
        var time = new TextBox { Name = "InputTime", Text = parsed ? current.ToString("HH:mm:ss.ffffff", CultureInfo.InvariantCulture).TrimEnd('0').TrimEnd('.') : "00:00:00" };
        var content = new StackPanel { Margin = new Thickness(20), Spacing = 12 };
        content.Children.Add(new TextBlock { Text = "カレンダーから日付を選んでください。" });
        content.Children.Add(date);
        if (withTime)
        {
            content.Children.Add(new TextBlock { Text = "時刻（時:分:秒、小数秒も入力できます）" });
            content.Children.Add(time);
        }
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var applyButton = new Button { Name = "ApplyDate", Content = "反映" };
        applyButton.Click += (_, _) =>
        {
            try
            {
                // With no date chosen, the throw goes to the catch below, which shows the message
                // and keeps the window open.
                if (date.SelectedDate is not { } selected) throw new InvalidDataException("日付を選択してください。");
                var result = selected.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                if (withTime)
                {
                    // The third pattern allows zero to six optional fractional digits, so 09:30,
                    // 09:30:00 and 09:30:00.25 are all accepted.
                    if (!DateTime.TryParseExact(time.Text, ["HH:mm", "HH:mm:ss", "HH:mm:ss.FFFFFF"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var clock))
                        throw new InvalidDataException("時刻を例の形式で入力してください：09:30:00");
                    result += " " + clock.ToString("HH:mm:ss.ffffff", CultureInfo.InvariantCulture).TrimEnd('0').TrimEnd('.');
                }
                // Close runs only after apply succeeds; an exception from apply is reported in the
                // same way as bad input.
                apply(result);
                Close();
            }
            catch (Exception error) { UserNotifications.Show(this, "入力を確認してください", error.Message, true); }
        };
        var nullButton = new Button { Content = "NULLにする" };
        nullButton.Click += (_, _) => { apply(null); Close(); };
        var cancelButton = new Button { Content = "取消" };
        cancelButton.Click += (_, _) => Close();
        row.Children.Add(applyButton);
        row.Children.Add(nullButton);
        row.Children.Add(cancelButton);
        content.Children.Add(row);
        Content = content;
    }
}
