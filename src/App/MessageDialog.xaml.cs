/*
 * Modal message box that plays the system Hand sound when created, shows a primary and a secondary
 * text, and returns DialogResult true on confirm and false on cancel. Once its window handle
 * exists, it centres itself on the content of the first UserControl found in the owner's visual
 * tree if that content is loaded. Otherwise it centres on the owner's content, or leaves placement
 * to CenterOwner.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace App;

public partial class MessageDialog : Window
{
    public MessageDialog(string primary, string secondary)
    {
        InitializeComponent();
        System.Media.SystemSounds.Hand.Play();
        primaryText.Text = primary;
        secondaryText.Text = secondary;
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        if (base.Owner == null)
        {
            return;
        }
        try
        {
            FrameworkElement anchor = this.FindInOwner<UserControl>(base.Owner)?.Content as FrameworkElement;
            FrameworkElement target = ((anchor != null && anchor.IsLoaded) ? anchor : base.Owner.Content as FrameworkElement);
            if (target != null)
            {
                WindowCentering.CenterOnElement(this, target, 160.0);
            }
            else
            {
                base.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
        }
        catch (Exception)
        {
            // Any failure while finding or centring on an element falls back to centring on the
            // owner.
            base.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
    }

    private void ConfirmButton_Click(object sender, RoutedEventArgs e)
    {
        base.DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        base.DialogResult = false;
        Close();
    }
}
