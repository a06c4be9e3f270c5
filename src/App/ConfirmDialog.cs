/*
 * A modal message window that plays the system Hand sound as it is built, shows the given header
 * and body texts, and closes with a DialogResult of true when OK is clicked. Once its window
 * handle exists, it places itself over a named element of its owner, using a distance that depends
 * on display scaling.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Media;
using System.Windows.Media;
using System.Windows.Threading;
using Strings;

namespace App;

public partial class ConfirmDialog : Window
{
    public ConfirmDialog(string header, string body)
    {
        InitializeComponent();
        System.Media.SystemSounds.Hand.Play();
        headerText.Text = header;
        bodyText.Text = body;
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        if (base.Owner == null)
        {
            WindowCentering.CenterOnWorkArea(this);
            return;
        }
        try
        {
            // The anchor is an element found by name inside a UserControl of the owner; if it is
            // missing or not yet loaded, the owner's whole content is used instead.
            FrameworkElement anchor = this.FindInOwner<UserControl>(base.Owner)?.FindName(StringTable.GetString135()) as FrameworkElement;
            FrameworkElement target = ((anchor != null && anchor.IsLoaded) ? anchor : base.Owner.Content as FrameworkElement);
            if (target != null)
            {
                double scale = 1.0;
                PresentationSource source = PresentationSource.FromVisual(this);
                if (source?.CompositionTarget != null)
                {
                    // M22 is the vertical device scale factor; for example, at 150% scaling it is
                    // 1.5, so the offset below becomes 80 / 1.5 ≈ 53.3 instead of 80.
                    scale = source.CompositionTarget.TransformToDevice.M22;
                }
                double offset = 80.0 / scale;
                WindowCentering.CenterOnElement(this, target, offset);
            }
            else
            {
                base.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
        }
        catch (Exception)
        {
            // Any failure in the lookup or positioning above falls back to WPF centering the
            // window on its owner.
            base.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        base.DialogResult = true;
        Close();
    }
}
