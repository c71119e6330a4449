/*
 * Shows a floating session window with the signed-in name, course and ID, start time and running
 * elapsed time, switching between a small capsule (Pill) and a larger card (Card). Hovering starts
 * one-shot delay timers that swap the two views, and each swap plays a short fade-and-scale
 * animation. Dragging moves the window and snaps it toward nearby work-area edges, and size
 * changes re-anchor it to the edge it sits near. Callers set the person with SetUser, start the
 * clock with StartSession and show the window with ShowSidebar. Ending the session takes two
 * clicks within five seconds, after which the constructor's delegate runs.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace WorkstationAccessClient;

/// <summary>
/// Floating session widget: a compact capsule that morphs into a full card.
/// </summary>
public partial class SessionSidebarWindow : Window
{
    /// <summary>
    /// The pointer must move at least this far on either axis, in window coordinates, before a
    /// press turns into a window drag, so plain clicks leave the window in place.
    /// </summary>
    private const double DragThreshold = 4;
    /// <summary>
    /// This is the gap kept between the window and every work-area edge after snapping or clamping.
    /// </summary>
    private const double CornerMargin = 12;
    /// <summary>
    /// An edge closer than this pulls the window onto it.
    /// </summary>
    private const double SnapDistance = 48;
    private static readonly TimeSpan MorphDuration = TimeSpan.FromMilliseconds(160);
    private readonly DispatcherTimer _elapsedTimer = new()
    {
        Interval = TimeSpan.FromSeconds(1)
    };

    /// <summary>
    /// This is how long the armed "tap again" logout state lasts before DisarmLogout clears it.
    /// </summary>
    private readonly DispatcherTimer _confirmResetTimer = new()
    {
        Interval = TimeSpan.FromSeconds(5)
    };

    private readonly DispatcherTimer _expandDelayTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(200)
    };

    private readonly DispatcherTimer _collapseDelayTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(250)
    };

    private readonly Action _logoutRequested;
    /// <summary>
    /// The elapsed display is measured from this, which StartSession sets.
    /// </summary>
    private DateTime _startUtc;
    private bool _logoutArmed;
    private bool _isExpanded;
    private bool _dragArmed;
    /// <summary>
    /// This is the press position in window coordinates, compared against later moves to detect a
    /// drag.
    /// </summary>
    private Point _dragOrigin;

    public SessionSidebarWindow(Action logoutRequested)
    {
        InitializeComponent();
        _logoutRequested = logoutRequested;

        SidebarStation.Text = string.IsNullOrWhiteSpace(Environment.MachineName)
            ? "This station"
            : Environment.MachineName;

        _elapsedTimer.Tick += (_, _) => UpdateElapsed();
        _confirmResetTimer.Tick += (_, _) => DisarmLogout();
        // The delay timers stop themselves, so each Start fires only once.
        _expandDelayTimer.Tick += (_, _) =>
        {
            _expandDelayTimer.Stop();
            ShowExpanded();
        };
        _collapseDelayTimer.Tick += (_, _) =>
        {
            _collapseDelayTimer.Stop();
            ShowPillImmediate();
        };
    }

    private void SnapToTopCenter()
    {
        var workArea = SystemParameters.WorkArea;
        // Layout is forced first so ActualWidth matches the current content. For example, with a
        // work area from 0 to 1920 and a width of 300, Left becomes 810 and Top becomes 12.
        UpdateLayout();
        Left = workArea.Left + (workArea.Width - ActualWidth) / 2;
        Top = workArea.Top + CornerMargin;
    }

    private void SnapIfNearEdge()
    {
        var workArea = SystemParameters.WorkArea;
        UpdateLayout();
        var distanceLeft = Left - workArea.Left;
        var distanceRight = workArea.Right - (Left + ActualWidth);
        var distanceTop = Top - workArea.Top;
        var distanceBottom = workArea.Bottom - (Top + ActualHeight);

        // Each axis is checked on its own, so the window can land in a corner. For example, on a
        // 1920-wide work area with width 300 and Left 1600, distanceRight is 20, which is within
        // 48, so Left becomes 1920 - 300 - 12 = 1608.
        if (Math.Min(distanceLeft, distanceRight) <= SnapDistance)
        {
            Left = distanceLeft <= distanceRight
                ? workArea.Left + CornerMargin
                : workArea.Right - ActualWidth - CornerMargin;
        }

        if (Math.Min(distanceTop, distanceBottom) <= SnapDistance)
        {
            Top = distanceTop <= distanceBottom
                ? workArea.Top + CornerMargin
                : workArea.Bottom - ActualHeight - CornerMargin;
        }

        ClampToWorkArea();
    }

    private void ClampToWorkArea()
    {
        // Left and Top are NaN before the window has been positioned, and nothing can be clamped
        // then.
        if (double.IsNaN(Left) || double.IsNaN(Top))
        {
            return;
        }

        var workArea = SystemParameters.WorkArea;
        if (ActualWidth <= 0 || ActualHeight <= 0)
        {
            return;
        }

        // Math.Max keeps the upper bound at or above the lower one when the window is wider than
        // the work area minus margins, because Math.Clamp throws when min exceeds max. In that
        // case the window pins to the left margin.
        Left = Math.Clamp(
            Left,
            workArea.Left + CornerMargin,
            Math.Max(workArea.Left + CornerMargin, workArea.Right - ActualWidth - CornerMargin));
        Top = Math.Clamp(
            Top,
            workArea.Top + CornerMargin,
            Math.Max(workArea.Top + CornerMargin, workArea.Bottom - ActualHeight - CornerMargin));
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        // This skips the first sizing, when there is no previous width and no position yet.
        if (sizeInfo.PreviousSize.Width <= 0 || double.IsNaN(Left))
        {
            return;
        }

        var workArea = SystemParameters.WorkArea;
        var center = Left + sizeInfo.PreviousSize.Width / 2;
        var middle = Top + sizeInfo.PreviousSize.Height / 2;
        var distanceLeft = Left - workArea.Left;
        var distanceRight = workArea.Right - (Left + sizeInfo.PreviousSize.Width);

        // Keep the capsule glued to the right edge if it was snapped there, otherwise keep its center.
        if (distanceRight <= SnapDistance)
        {
            // If the window was snapped right, growing from 200 to 360 wide moves Left 160 to the
            // left so the right edge stays put. Near the left edge neither branch runs, so the
            // left edge stays put.
            Left = Left + (sizeInfo.PreviousSize.Width - sizeInfo.NewSize.Width);
        }
        else if (distanceLeft > SnapDistance)
        {
            Left = center - sizeInfo.NewSize.Width / 2;
        }

        // Keep bottom-anchored when in the lower half of the screen.
        if (middle > workArea.Top + workArea.Height / 2)
        {
            // In the lower half, Top moves by the height change so the bottom edge stays fixed as
            // the capsule grows into the card.
            Top = Top + (sizeInfo.PreviousSize.Height - sizeInfo.NewSize.Height);
        }

        ClampToWorkArea();
    }

    public void SetUser(Student student)
    {
        // Whitespace-only names count as empty, so the fallbacks apply.
        var first = string.IsNullOrWhiteSpace(student.FirstName) ? string.Empty : student.FirstName.Trim();
        var last = string.IsNullOrWhiteSpace(student.LastName) ? string.Empty : student.LastName.Trim();
        var fullName = !string.IsNullOrEmpty(first) && !string.IsNullOrEmpty(last)
            ? $"{first} {last}"
            : !string.IsNullOrEmpty(first)
                ? first
                : !string.IsNullOrEmpty(last)
                    ? last
                    : "User";

        SidebarName.Text = fullName;
        // The capsule greets by first name only, and falls back to the full-name text otherwise.
        PillName.Text = !string.IsNullOrEmpty(first) ? $"Hi, {first}" : fullName;

        var number = StudentNumberFormatter.Format(student.StudentNumber);
        var hasCourse = !string.IsNullOrWhiteSpace(student.Course);
        var hasNumber = !string.IsNullOrWhiteSpace(number);
        // When both values are present they are joined by a bullet with two spaces on each side.
        // Otherwise whichever one exists is shown, or "Signed in" if neither does.
        SidebarCourse.Text = hasCourse && hasNumber
            ? $"{student.Course}  •  ID {number}"
            : hasCourse
                ? student.Course
                : hasNumber
                    ? $"ID {number}"
                    : "Signed in";

        var initial = !string.IsNullOrEmpty(first)
            ? first[0]
            : !string.IsNullOrEmpty(last)
                ? last[0]
                : 'S';
        SidebarInitial.Text = initial.ToString().ToUpperInvariant();
        PillInitial.Text = initial.ToString().ToUpperInvariant();
    }

    public void StartSession(DateTime startUtc)
    {
        _startUtc = startUtc;
        // The start time is shown in local time on a 12-hour clock with an AM/PM designator.
        SidebarStartTime.Text = startUtc.ToLocalTime().ToString("h:mm tt");
        // Updating right away fills the elapsed text before the first one-second tick.
        UpdateElapsed();
        _elapsedTimer.Start();
    }

    public void ShowSidebar()
    {
        ResetSession();
        Show();
        UpdateLayout();
        // Centering runs after Show so the window's measured width is available.
        SnapToTopCenter();
    }

    public void ResetSession()
    {
        _expandDelayTimer.Stop();
        _collapseDelayTimer.Stop();
        _isExpanded = false;
        ShowPillImmediate();
        DisarmLogout();
    }

    public void HideSidebar()
    {
        // Every timer stops here, including the elapsed clock, so StartSession must be called
        // again to resume counting. The button is reset directly, without switching views or
        // animating.
        _elapsedTimer.Stop();
        _confirmResetTimer.Stop();
        _expandDelayTimer.Stop();
        _collapseDelayTimer.Stop();
        _logoutArmed = false;
        SetLogoutButton(false);
        _isExpanded = false;
        Hide();
    }

    private void UpdateElapsed()
    {
        // Both views get the same text on every tick.
        var text = DurationText.Compact(DateTime.UtcNow - _startUtc);
        SidebarElapsed.Text = text;
        PillElapsed.Text = text;
    }

    private void Island_MouseEnter(object sender, MouseEventArgs e)
    {
        // Re-entering cancels a pending collapse, so a brief exit and return keeps the card open.
        _collapseDelayTimer.Stop();
        if (_isExpanded)
        {
            return;
        }

        _expandDelayTimer.Start();
    }

    private void Island_MouseLeave(object sender, MouseEventArgs e)
    {
        // Leaving within the 200 ms delay cancels the pending expansion.
        _expandDelayTimer.Stop();
        if (!_isExpanded)
        {
            return;
        }

        _collapseDelayTimer.Start();
    }

    private void Island_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _dragOrigin = e.GetPosition(this);
        _dragArmed = e.ButtonState == MouseButtonState.Pressed;
    }

    private void Island_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_dragArmed || e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        var current = e.GetPosition(this);
        if (Math.Abs(current.X - _dragOrigin.X) < DragThreshold
            && Math.Abs(current.Y - _dragOrigin.Y) < DragThreshold)
        {
            return;
        }

        // Disarming comes before DragMove because DragMove blocks until the button is released.
        // That way one press yields at most one drag, and SnapIfNearEdge runs on the final
        // position.
        _dragArmed = false;
        try
        {
            DragMove();
        }
        catch
        {
            // DragMove can throw if the mouse is released before drag start completes.
        }

        SnapIfNearEdge();
    }

    private void Island_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        _dragArmed = false;
    }

    private void ShowExpanded(object? sender, EventArgs e)
    {
        _expandDelayTimer.Stop();
        ShowExpanded();
    }

    private void ShowExpanded()
    {
        if (_isExpanded)
        {
            return;
        }

        _isExpanded = true;
        // Swapping visibility and forcing layout resizes the window, which triggers
        // OnRenderSizeChanged to re-anchor it before the morph plays.
        Pill.Visibility = Visibility.Collapsed;
        Card.Visibility = Visibility.Visible;
        UpdateLayout();

        // The animation plays only while the window is shown, so hidden resets switch views
        // silently.
        if (IsVisible)
        {
            PlayMorph(Card, CardScale, rotateChevron: true);
        }
    }

    private void CollapseButton_Click(object sender, RoutedEventArgs e)
    {
        _expandDelayTimer.Stop();
        _collapseDelayTimer.Stop();
        ShowPillImmediate();
    }

    private void ShowPill(object? sender, EventArgs e)
    {
        _collapseDelayTimer.Stop();
        ShowPillImmediate();
    }

    private void ShowPillImmediate()
    {
        _isExpanded = false;
        // Collapsing disarms logout, so an armed button never carries over into the next
        // expansion.
        DisarmLogout();
        Card.Visibility = Visibility.Collapsed;
        Pill.Visibility = Visibility.Visible;
        UpdateLayout();

        if (IsVisible)
        {
            PlayMorph(Pill, PillScale, rotateChevron: false);
        }
    }

    private void PlayMorph(FrameworkElement element, ScaleTransform scale, bool rotateChevron)
    {
        // If the resource is missing this is null, and the animations then run linearly.
        var easing = TryFindResource("SoftEase") as IEasingFunction;

        // Each morph restarts from zero opacity and 98% scale and eases to full over 160 ms.
        element.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, MorphDuration)
        {
            EasingFunction = easing
        });
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0.98, 1, MorphDuration)
        {
            EasingFunction = easing
        });
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(0.98, 1, MorphDuration)
        {
            EasingFunction = easing
        });

        if (!rotateChevron)
        {
            return;
        }

        // Only expanding spins the collapse chevron, from 180 to 0 degrees over 200 ms.
        CollapseChevronRotate.BeginAnimation(
            RotateTransform.AngleProperty,
            new DoubleAnimation(180, 0, TimeSpan.FromMilliseconds(200))
            {
                EasingFunction = easing
            });
    }

    private void LogoutButton_Click(object sender, RoutedEventArgs e)
    {
        // The first click arms the button and starts the five-second reset. A second click before
        // the reset disarms the button and then calls the logout delegate.
        if (!_logoutArmed)
        {
            _logoutArmed = true;
            SetLogoutButton(true);
            _confirmResetTimer.Start();
            return;
        }

        _logoutArmed = false;
        _confirmResetTimer.Stop();
        SetLogoutButton(false);
        // The delegate runs after the button is back in its normal state, so the window is left
        // disarmed whatever the handler does.
        _logoutRequested();
    }

    private void DisarmLogout()
    {
        _confirmResetTimer.Stop();
        _logoutArmed = false;
        SetLogoutButton(false);
    }

    private void SetLogoutButton(bool armed)
    {
        // When armed, the button fills with the danger color and uses the background brush for
        // text. When not armed, it is transparent with danger-colored text.
        LogoutButton.Content = armed ? "Tap again to end" : "End session";
        LogoutButton.Background = armed
            ? (Brush)FindResource("DangerBrush")
            : Brushes.Transparent;
        LogoutButton.Foreground = armed
            ? (Brush)FindResource("BgBrush")
            : (Brush)FindResource("DangerBrush");
    }
}
