/*
 * Shows one short text notice at a time near the bottom of the main window or the screen work
 * area, fading it in, holding it and then fading it out. The two static fields track the notice on
 * screen and its cancellation source, so each new call cancels and closes the previous notice
 * before showing its own. Calls made from other threads are first moved to the application's
 * dispatcher thread.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Controls;

namespace Talrovel.Common.Views;

public partial class MessagePopup : Window
{
    private static MessagePopup? _currentPopup;
    private static CancellationTokenSource? _currentPopupCancellation;

    private MessagePopup(string message)
    {
        InitializeComponent();
        TextBlock_Message.Text = message;
    }

    public static void Show(string message, int fadeInMs = 200, int displayMs = 2000, int fadeOutMs = 300)
    {
        // The returned task is discarded, so callers go on at once instead of waiting for the
        // fade-out.
        _ = ShowAsync(message, fadeInMs, displayMs, fadeOutMs);
    }

    public static async Task ShowAsync(string message, int fadeInMs = 200, int displayMs = 2000, int fadeOutMs = 300)
    {
        var application = Application.Current;
        var dispatcher = application?.Dispatcher;

        if (dispatcher is null)
        {
            return;
        }

        if (!dispatcher.CheckAccess())
        {
            // Unwrap gives the inner ShowAsync task, so awaiting here waits for the whole notice
            // rather than only until it starts.
            await dispatcher.InvokeAsync(() => ShowAsync(message, fadeInMs, displayMs, fadeOutMs)).Task.Unwrap();
            return;
        }

        // Cancelling first makes the older call's pending delay throw and its later checks return,
        // so it neither closes nor clears the newer popup.
        _currentPopupCancellation?.Cancel();
        _currentPopup?.Close();

        var popup = new MessagePopup(message);
        var cancellation = new CancellationTokenSource();

        _currentPopup = popup;
        _currentPopupCancellation = cancellation;

        var mainWindow = application!.MainWindow;
        if (mainWindow is not null && mainWindow.IsVisible)
        {
            popup.Owner = mainWindow;
        }

        popup.Show();
        // Forces a layout pass so ActualWidth and ActualHeight hold the size-to-content size
        // before positioning.
        popup.UpdateLayout();
        popup.SetPopupPosition();

        await popup.AnimateOpacityAsync(0, 1, fadeInMs);
        if (cancellation.IsCancellationRequested)
        {
            return;
        }

        try
        {
            await Task.Delay(Math.Max(0, displayMs), cancellation.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        if (cancellation.IsCancellationRequested)
        {
            return;
        }

        await popup.AnimateOpacityAsync(1, 0, fadeOutMs);
        if (cancellation.IsCancellationRequested)
        {
            return;
        }

        // Clears the shared fields only if no newer notice has taken them over.
        if (ReferenceEquals(_currentPopup, popup))
        {
            _currentPopup = null;
            _currentPopupCancellation = null;
        }

        popup.Close();
    }

    private void SetPopupPosition()
    {
        var owner = Owner;
        if (owner is not null)
        {
            // Centred horizontally and 32 units above the bottom edge. For example, owner Left
            // 100, owner width 800 and popup width 200 give Left 100 + 300 = 400.
            Left = owner.Left + (owner.ActualWidth - ActualWidth) / 2;
            Top = owner.Top + owner.ActualHeight - ActualHeight - 32;
            return;
        }

        Left = SystemParameters.WorkArea.Left + (SystemParameters.WorkArea.Width - ActualWidth) / 2;
        Top = SystemParameters.WorkArea.Bottom - ActualHeight - 32;
    }

    private Task AnimateOpacityAsync(double from, double to, int durationMs)
    {
        var taskCompletion = new TaskCompletionSource();
        var animation = new DoubleAnimation
        {
            From = from,
            To = to,
            Duration = TimeSpan.FromMilliseconds(Math.Max(0, durationMs)),
            FillBehavior = FillBehavior.HoldEnd
        };

        animation.Completed += (_, _) => taskCompletion.SetResult();
        BeginAnimation(OpacityProperty, animation);

        return taskCompletion.Task;
    }
}
