/*
 * Three owned dialog windows used around a backup step, each placing itself over a named element
 * of its owner once its handle exists. BackupISO asks for a drive, normalizes and checks the
 * input, and exposes it as DriveLetter only on success. BackupModePopup offers three buttons that
 * each store a choice in Result and close. BackupRE starts an external process without a window
 * when confirmed and reports any start failure in a message box.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using App;
using Strings;

namespace DorteTia;

public partial class BackupISO : Window
{
    /// <summary>
    /// Keeps this initial table value unless OK succeeds.
    /// </summary>
    public string DriveLetter { get; private set; } = StringTable.GetString20();

    public BackupISO()
    {
        InitializeComponent();
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        if (base.Owner == null)
        {
            WindowCentering.CenterOnWorkArea(this);
            return;
        }
        // Same anchor lookup as the other dialogs; here there is no try block around it.
        FrameworkElement anchor = this.FindInOwner<UserControl>(base.Owner)?.FindName(StringTable.GetString135()) as FrameworkElement;
        FrameworkElement target = ((anchor != null && anchor.IsLoaded) ? anchor : base.Owner.Content as FrameworkElement);
        if (target != null)
        {
            // The 90 offset is passed unchanged, with no adjustment for display scaling.
            WindowCentering.CenterOnElement(this, target, 90.0);
        }
        else
        {
            // With no usable element, this dialog centers on the work area instead of on the
            // owner.
            WindowCentering.CenterOnWorkArea(this);
        }
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        // For example, " d " becomes "D" before the checks below.
        string drive = driveTextBox.Text.Trim().ToUpper();
        if (drive.Length == 1 && char.IsLetter(drive[0]))
        {
            // A lone letter is extended with a table string; the next check then accepts only two
            // characters with a colon second, so any other input is rejected.
            drive += StringTable.GetString100();
        }
        if (drive.Length != 2 || drive[1] != ':' || !char.IsLetter(drive[0]))
        {
            MessageBox.Show(this, StringTable.GetString136(), StringTable.GetString137(), MessageBoxButton.OK, MessageBoxImage.Hand);
        }
        else if (drive.StartsWith(StringTable.GetString138(), StringComparison.OrdinalIgnoreCase))
        {
            // Drives starting with a table-defined prefix are refused, compared
            // case-insensitively.
            MessageBox.Show(this, StringTable.GetString139(), StringTable.GetString137(), MessageBoxButton.OK, MessageBoxImage.Hand);
        }
        else if (!Directory.Exists(drive + StringTable.GetString140()))
        {
            // The drive plus a table suffix must exist as a directory; otherwise the message names
            // the rejected drive.
            MessageBox.Show(this, StringTable.GetString81() + drive + StringTable.GetString141(), StringTable.GetString137(), MessageBoxButton.OK, MessageBoxImage.Hand);
        }
        else
        {
            // DriveLetter changes only on this path, together with a true DialogResult.
            DriveLetter = drive;
            base.DialogResult = true;
            Close();
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        base.DialogResult = false;
        Close();
    }
}

public partial class BackupModePopup : Window
{
    /// <summary>
    /// The default is set before InitializeComponent, so closing from the title bar leaves it; the
    /// third button stores the same value.
    /// </summary>
    public string Result { get; private set; }

    public BackupModePopup()
    {
        Result = StringTable.GetString143();
        InitializeComponent();
        // The click handlers are attached here in code, after InitializeComponent has created the
        // buttons.
        firstButton.Click += FirstButton_Click;
        secondButton.Click += SecondButton_Click;
        thirdButton.Click += ThirdButton_Click;
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // With no owner, the window keeps whatever startup location it already has.
        if (base.Owner == null)
        {
            return;
        }
        try
        {
            FrameworkElement anchor = this.FindInOwner<UserControl>(base.Owner)?.FindName(StringTable.GetString135()) as FrameworkElement;
            FrameworkElement target = ((anchor != null && anchor.IsLoaded) ? anchor : base.Owner.Content as FrameworkElement);
            if (target != null)
            {
                PresentationSource source = PresentationSource.FromVisual(target);
                if (source != null && source.CompositionTarget != null)
                {
                    // PointToScreen gives device pixels; TransformFromDevice converts them to the
                    // device-independent units that Left and Top use.
                    Point screenPoint = target.PointToScreen(new Point(0.0, 0.0));
                    Point origin = source.CompositionTarget.TransformFromDevice.Transform(screenPoint);
                    // Before layout, ActualWidth and ActualHeight can be 0, so 490×280 is used as
                    // the assumed size.
                    double width = ((base.ActualWidth > 0.0) ? base.ActualWidth : 490.0);
                    double height = ((base.ActualHeight > 0.0) ? base.ActualHeight : 280.0);
                    // Example: target at (100, 50), size 800×600, window 490×280 gives left = 100
                    // + 310/2 = 255 and top = 50 + 320/2 + 90 = 300.
                    double left = origin.X + (target.ActualWidth - width) / 2.0;
                    double top = origin.Y + (target.ActualHeight - height) / 2.0 + 90.0;
                    // Manual is needed for the Left and Top values to take effect.
                    base.WindowStartupLocation = WindowStartupLocation.Manual;
                    base.Left = left;
                    base.Top = top;
                }
                else
                {
                    base.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                }
            }
            else
            {
                base.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
        }
        catch (Exception)
        {
            base.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
    }

    private void FirstButton_Click(object sender, RoutedEventArgs e)
    {
        Result = StringTable.GetString145();
        Close();
    }

    private void SecondButton_Click(object sender, RoutedEventArgs e)
    {
        Result = StringTable.GetString146();
        Close();
    }

    private void ThirdButton_Click(object sender, RoutedEventArgs e)
    {
        Result = StringTable.GetString143();
        Close();
    }
}

public partial class BackupRE : Window
{
    public BackupRE()
    {
        InitializeComponent();
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // With no owner, no positioning is done.
        if (base.Owner == null)
        {
            return;
        }
        try
        {
            FrameworkElement anchor = this.FindInOwner<UserControl>(base.Owner)?.FindName(StringTable.GetString135()) as FrameworkElement;
            FrameworkElement target = ((anchor != null && anchor.IsLoaded) ? anchor : base.Owner.Content as FrameworkElement);
            if (target != null)
            {
                // The same unscaled 90 offset as BackupISO.
                WindowCentering.CenterOnElement(this, target, 90.0);
            }
            else
            {
                base.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
        }
        catch (Exception)
        {
            base.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        base.DialogResult = false;
        Close();
    }

    private void ConfirmButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Runs the table-named program with table arguments, without a shell or console
            // window, and does not wait for it to finish.
            Process.Start(new ProcessStartInfo
            {
                FileName = StringTable.GetString147(),
                Arguments = StringTable.GetString148(),
                CreateNoWindow = true,
                UseShellExecute = false
            });
            // Reached only if the process started without an exception.
            base.DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            // On failure, the dialog stays open and shows the exception text in a message box with
            // no owner window.
            MessageBox.Show(StringTable.GetString149() + ex.Message);
        }
    }
}
