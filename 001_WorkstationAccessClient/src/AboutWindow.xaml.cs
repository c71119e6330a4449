/*
 * About dialog that closes from its button and can be dragged by pressing the left mouse button
 * anywhere on it.
 */
using System.Windows;
using System.Windows.Input;

namespace WorkstationAccessClient;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }


    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            // DragMove throws if the button is already released, and that exception is ignored.
            try { DragMove(); } catch { }
        }
    }
}
