/*
 * Shows modal notice dialogs and keeps at most one pending notice per owner window. Show moves the
 * owner to the last visible owned window that is neither a notice nor the window titled "処理中". If
 * a notice is already open there, Show returns that notice's task; otherwise Display builds the
 * dialog and clears the entry when it closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace MasterNote.Desktop;

public static class UserNotifications
{
    public const string FreeUsage = "無料版では、サンプルデータの閲覧・編集をご利用いただけます。"
        + "実際のマスタの登録・保存・出力は対象外です。"
        + "ご購入済みの場合は、右上の『ライセンスを読み込む』から、お持ちのライセンスを読み込んでください。";

    /// <summary>
    /// Any text containing "無料版" is replaced by the full FreeUsage message; other text is returned
    /// unchanged.
    /// </summary>
    public static string ErrorText(string text) =>
        text.Contains("無料版") ? FreeUsage : text;

    /// <summary>
    /// Maps each resolved owner to the task of the notice currently open over it.
    /// </summary>
    private static readonly Dictionary<Window, Task> pending = new();

    public static Task Show(Window owner, string title, string text, bool error = false)
    {
        // A hidden owner gets no dialog, only an already completed task.
        if (!owner.IsVisible)
        {
            return Task.CompletedTask;
        }

        // Falls back to the original owner when no owned window matches.
        owner = owner.OwnedWindows.LastOrDefault(w =>
            w.IsVisible && w.Name != "UserNotice" && w.Title != "処理中") ?? owner;

        // A repeat call shares the open notice's task, and its own title and text are dropped.
        if (pending.TryGetValue(owner, out var existing))
        {
            return existing;
        }

        var task = Display(owner, title, text, error);
        pending[owner] = task;
        return task;
    }

    private static async Task Display(Window owner, string title, string text, bool error)
    {
        var dialog = new Window
        {
            Name = "UserNotice",
            Title = title,
            Width = 570,
            SizeToContent = SizeToContent.Height,
            MinHeight = 190,
            MaxHeight = 520,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        var content = new StackPanel { Margin = new Thickness(22), Spacing = 18 };
        content.Children.Add(new Border
        {
            Background = Brush.Parse(error ? "#FEE4E2" : "#EDF4FA"),
            Padding = new Thickness(14),
            Child = new TextBlock
            {
                Text = text,
                TextWrapping = TextWrapping.Wrap,
                Foreground = Brush.Parse(error ? "#B42318" : "#193750")
            }
        });

        var close = new Button
        {
            Name = "CloseNotice",
            Content = "閉じる",
            Padding = new Thickness(18, 8),
            HorizontalAlignment = HorizontalAlignment.Right
        };
        close.Click += (_, _) => dialog.Close();
        content.Children.Add(close);
        dialog.Content = new ScrollViewer { Content = content };

        try
        {
            await dialog.ShowDialog(owner);
        }
        finally
        {
            // Runs in finally so the owner is freed for later notices even if ShowDialog throws.
            pending.Remove(owner);
        }
    }
}
