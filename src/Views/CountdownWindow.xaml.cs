/*
 * Runs a one-second countdown in a window with four phases: Idle, Running, Paused and Done. _phase
 * decides which button panel is visible and the color of the big text, and _remaining holds the
 * seconds left. Each handler changes _phase first and then calls ApplyPhaseUi and the display
 * methods, so the panels and text match the new phase. A DispatcherTimer drives Timer_Tick, which
 * counts down and switches to Done at zero; closing the window stops the timer.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace IxroVex.Views;

/// <summary>倒计时设置与计时进行中界面。</summary>
public partial class CountdownWindow : Window
{
    private enum CountdownPhase { Idle, Running, Paused, Done }

    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };

    private int _remaining;
    private CountdownPhase _phase = CountdownPhase.Idle;

    public CountdownWindow()
    {
        InitializeComponent();
        _timer.Tick += Timer_Tick;
        Closed += (_, _) => _timer.Stop();
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
                Close();
        };
    }

    /// <summary>
    /// Looks up the Accent resource on each access and falls back to a fixed color when none is
    /// found or it is not a Brush.
    /// </summary>
    private Brush AccentBrush =>
        TryFindResource("Accent") as Brush ?? new SolidColorBrush(Color.FromRgb(0x22, 0xD3, 0xEE));

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        ApplyPhaseUi();
        UpdateIdlePreview();
        AdjustTimeViewboxCap();
        RefreshFullscreenButtonContent();
    }

    private void Window_StateChanged(object? sender, EventArgs e)
    {
        RefreshFullscreenButtonContent();
    }

    private void BtnFullscreen_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        RefreshFullscreenButtonContent();
    }

    /// <summary>
    /// Also called from StateChanged, so the label follows a maximize or restore done outside this
    /// button; it returns without change while BtnFullscreen is null.
    /// </summary>
    private void RefreshFullscreenButtonContent()
    {
        if (BtnFullscreen == null)
            return;
        BtnFullscreen.Content = WindowState == WindowState.Maximized ? "退出全屏" : "全屏";
    }

    private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        AdjustTimeViewboxCap();
    }

    /// <summary>
    /// Caps the time display to the window size. For ActualHeight 800, availH is 540 and MaxHeight
    /// is min(720, 648) = 648. Below a height of 520, availH stays at 260, giving 312. MaxWidth is
    /// the width minus 100, at least 360.
    /// </summary>
    private void AdjustTimeViewboxCap()
    {
        if (TimeViewbox == null)
            return;
        var availH = Math.Max(260, ActualHeight - 260);
        TimeViewbox.MaxHeight = Math.Min(720, availH * 1.2);
        TimeViewbox.MaxWidth = Math.Max(360, ActualWidth - 100);
    }

    private void TxtSeconds_PreviewTextInput(object? sender, TextCompositionEventArgs e)
    {
        // Blocks typed text that is not all digits; the field's full text is still checked by
        // TryParseSeconds before use.
        if (!System.Text.RegularExpressions.Regex.IsMatch(e.Text, "^[0-9]+$"))
            e.Handled = true;
    }

    private void TxtSeconds_TextChanged(object? sender, TextChangedEventArgs e)
    {
        if (_phase == CountdownPhase.Idle)
            UpdateIdlePreview();
    }

    private void Preset1_Click(object sender, RoutedEventArgs e) => ApplyPreset(60);
    private void Preset3_Click(object sender, RoutedEventArgs e) => ApplyPreset(180);
    private void Preset5_Click(object sender, RoutedEventArgs e) => ApplyPreset(300);

    private void ApplyPreset(int seconds)
    {
        TxtSeconds.Text = seconds.ToString();
        if (_phase == CountdownPhase.Idle)
            UpdateIdlePreview();
    }

    private void BtnStart_Click(object sender, RoutedEventArgs e)
    {
        // Together these checks limit a run to 1..86400 seconds, the same range that
        // UpdateIdlePreview treats as valid.
        if (!TryParseSeconds(out var sec) || sec <= 0)
        {
            MessageBox.Show(this, "请输入正整数秒数（建议不超过 24 小时）。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (sec > 24 * 3600)
        {
            MessageBox.Show(this, "单次倒计时请勿超过 86400 秒（24 小时）。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // State is set before ApplyPhaseUi and RefreshDisplay, which both read _phase. The first
        // tick comes one interval after Start.
        _remaining = sec;
        _phase = CountdownPhase.Running;
        _timer.Start();
        ApplyPhaseUi();
        RefreshDisplay();
    }

    private void BtnPause_Click(object sender, RoutedEventArgs e)
    {
        if (_phase != CountdownPhase.Running || _remaining <= 0)
            return;
        _timer.Stop();
        _phase = CountdownPhase.Paused;
        ApplyPhaseUi();
    }

    private void BtnResume_Click(object sender, RoutedEventArgs e)
    {
        if (_phase != CountdownPhase.Paused || _remaining <= 0)
            return;
        _phase = CountdownPhase.Running;
        _timer.Start();
        ApplyPhaseUi();
    }

    private void BtnReset_Click(object sender, RoutedEventArgs e)
    {
        _timer.Stop();
        _remaining = 0;
        _phase = CountdownPhase.Idle;
        ApplyPhaseUi();
        RefreshDisplay();
        UpdateIdlePreview();
    }

    /// <summary>
    /// Returns from Done to Idle without touching _remaining, which is already 0. The next Start
    /// reads the field again.
    /// </summary>
    private void BtnAgain_Click(object sender, RoutedEventArgs e)
    {
        _phase = CountdownPhase.Idle;
        ApplyPhaseUi();
        UpdateIdlePreview();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Each tick takes one second off, and a tick is ignored when not Running. At zero the timer
    /// stops and the phase becomes Done. For example, a 3-second run shows 00:02, then 00:01, then
    /// 00:00 in Done.
    /// </summary>
    private void Timer_Tick(object? sender, EventArgs e)
    {
        if (_phase != CountdownPhase.Running)
            return;
        _remaining--;
        RefreshDisplay();
        if (_remaining <= 0)
        {
            _timer.Stop();
            _phase = CountdownPhase.Done;
            ApplyPhaseUi();
        }
    }

    private bool TryParseSeconds(out int sec)
    {
        sec = 0;
        // Trims the field and parses it as an int; empty, non-numeric or overflowing text yields
        // false.
        return int.TryParse(TxtSeconds.Text?.Trim(), out sec);
    }

    private void UpdateIdlePreview()
    {
        if (_phase != CountdownPhase.Idle)
            return;
        // Only 1..86400 is previewed in the accent color; anything else shows 00:00 in a fixed
        // color.
        if (TryParseSeconds(out var s) && s > 0 && s <= 86400)
        {
            TxtBig.Foreground = AccentBrush;
            SetMmSs(s);
        }
        else
        {
            TxtBig.Foreground = new SolidColorBrush(Color.FromRgb(0x64, 0x74, 0x8b));
            TxtBig.Text = "00:00";
        }
    }

    private void RefreshDisplay()
    {
        if (_phase == CountdownPhase.Idle)
        {
            if (!TryParseSeconds(out var s) || s <= 0)
            {
                TxtBig.Text = "00:00";
                return;
            }
        }

        // Done always shows zero and a negative count is clamped, so the text never shows a minus
        // sign.
        var toShow = _phase == CountdownPhase.Done ? 0 : Math.Max(0, _remaining);
        SetMmSs(toShow);
    }

    private void SetMmSs(int totalSeconds)
    {
        totalSeconds = Math.Max(0, totalSeconds);
        // Hours appear only above 3600. For 3725 this gives 1 hour, 125/60 = 2 minutes and 5
        // seconds, shown as 01:02:05, while exactly 3600 shows 60:00.
        if (totalSeconds > 3600)
        {
            var hours = totalSeconds / 3600;
            var minutes = totalSeconds % 3600 / 60;
            var seconds = totalSeconds % 60;
            TxtBig.Text = $"{hours:D2}:{minutes:D2}:{seconds:D2}";
            return;
        }

        var min = totalSeconds / 60;
        var sec = totalSeconds % 60;
        TxtBig.Text = $"{min:D2}:{sec:D2}";
    }

    private void ApplyPhaseUi()
    {
        PanelIdle.Visibility = _phase == CountdownPhase.Idle ? Visibility.Visible : Visibility.Collapsed;
        PanelRunning.Visibility = _phase == CountdownPhase.Running ? Visibility.Visible : Visibility.Collapsed;
        PanelPaused.Visibility = _phase == CountdownPhase.Paused ? Visibility.Visible : Visibility.Collapsed;
        PanelDone.Visibility = _phase == CountdownPhase.Done ? Visibility.Visible : Visibility.Collapsed;

        switch (_phase)
        {
            case CountdownPhase.Idle:
                // The Idle color set here is provisional: each Idle caller then runs
                // UpdateIdlePreview, which sets the final color and text.
                TxtBig.Foreground = TryParseSeconds(out var s) && s > 0 ? AccentBrush : new SolidColorBrush(Color.FromRgb(0x64, 0x74, 0x8b));
                break;
            case CountdownPhase.Running:
                TxtBig.Foreground = AccentBrush;
                break;
            case CountdownPhase.Paused:
                TxtBig.Foreground = new SolidColorBrush(Color.FromRgb(0xFB, 0xBF, 0x24));
                break;
            case CountdownPhase.Done:
                TxtDoneHint.Text = "时间到";
                TxtBig.Foreground = new SolidColorBrush(Color.FromRgb(0xFB, 0xBF, 0x24));
                break;
        }
    }
}
