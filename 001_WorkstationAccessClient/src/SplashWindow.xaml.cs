/*
 * Splash screen that fades its opacity from 1 to 0 over 350 ms with an ease-in curve, and closes
 * only when that animation completes.
 */
using System;
using System.Windows;
using System.Windows.Media.Animation;

namespace WorkstationAccessClient;

public partial class SplashWindow : Window
{
    public SplashWindow()
    {
        InitializeComponent();
    }

    internal void CloseWithFade()
    {
        var anim = new DoubleAnimation
        {
            From = 1.0,
            To = 0.0,
            Duration = TimeSpan.FromMilliseconds(350),
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
        };

        anim.Completed += (_, _) => Close();
        BeginAnimation(OpacityProperty, anim);
    }
}
