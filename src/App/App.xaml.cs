/*
 * A WPF window that shows a version and channel notice, with its labels and button captions taken
 * from a language JSON file. Its two buttons either open a target through the shell or record the
 * channel in a settings JSON file, then close the window. The constructor loads the texts, stores
 * version and channel, fills the labels and clears a pending-notice entry in that settings file.
 * Positioning waits until Loaded. The same settings file is read afresh by three methods, so
 * nothing from it is cached between calls.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using Newtonsoft.Json.Linq;
using Strings;
namespace App;

public partial class NoticeWindow : System.Windows.Window
{
    private string version;
    private string channel;
    private Newtonsoft.Json.Linq.JObject texts;

    public string GetVersion()
    {
        return version;
    }

    public void SetVersion(string value)
    {
        version = value;
    }

    public string GetChannel()
    {
        return channel;
    }

    public void SetChannel(string value)
    {
        channel = value;
    }

    public NoticeWindow(string version, string channel)
    {
        this.InitializeComponent();
        // LoadTexts has to run before the assignments below because they index texts; if neither
        // language file exists, the constructor throws.
        this.LoadTexts();
        this.SetVersion(version);
        this.SetChannel(channel);
        VersionText.Text = texts[StringTable.eN()]?.ToString();
        // A key missing from texts gives a null token, which interpolates as an empty segment
        // instead of throwing.
        SummaryText.Text = $"{texts[StringTable.en()]}{StringTable.eO()}{this.GetVersion()}{StringTable.GetString101()}{texts[StringTable.eo()]}{StringTable.eO()}{this.GetChannel()}";
        this.OpenButton.Content = texts[StringTable.eP()]?.ToString();
        this.LaterButton.Content = texts[StringTable.ep()]?.ToString();
        this.ClearPendingNotice();
        // Positioning is deferred because a caller can only set Owner after this constructor
        // returns.
        base.Loaded += this.OnLoaded;
    }

    private void PositionNearOwner()
    {
        if (base.Owner == null)
        {
            return;
        }
        try
        {
            if (base.Owner.Content is FrameworkElement content)
            {
                PresentationSource source = PresentationSource.FromVisual(content);
                if (source != null && source.CompositionTarget != null)
                {
                    Point screenPoint = content.PointToScreen(new Point(0d, 0d));
                    // PointToScreen yields device pixels, and TransformFromDevice converts them to
                    // the device-independent units that Left and Top use.
                    Point origin = source.CompositionTarget.TransformFromDevice.Transform(screenPoint);
                    // The window's bottom-right corner sits 355 units left of and 80 above the
                    // content's bottom-right corner; for example, origin X 100, content width 1000
                    // and window width 300 give left 445.
                    double left = origin.X + content.ActualWidth - base.Width - 355d;
                    double top = origin.Y + content.ActualHeight - base.Height - 80d;
                    base.WindowStartupLocation = WindowStartupLocation.Manual;
                    base.Left = left;
                    base.Top = top;
                    return;
                }
            }
            // When the content has no presentation source, the owner's outer bounds are used
            // instead.
            base.Left = base.Owner.Left + base.Owner.Width - base.Width - 355d;
            base.Top = base.Owner.Top + base.Owner.Height - base.Height - 80d;
        }
        catch (Exception)
        {
            base.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
    }

    private void ClearPendingNotice()
    {
        try
        {
            string filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, StringTable.GetString156());
            if (File.Exists(filePath))
            {
                JObject state = JObject.Parse(File.ReadAllText(filePath));
                // The key is set to JSON null rather than removed, and any error, including
                // malformed JSON, is swallowed so the constructor continues.
                state[StringTable.GetString157()] = null;
                File.WriteAllText(filePath, state.ToString());
            }
        }
        catch
        {
        }
    }

    private void LoadTexts()
    {
        string language = StringTable.GetString158();
        string settingsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, StringTable.GetString156());
        if (File.Exists(settingsPath))
        {
            // A missing language key falls back to the default, but unlike ClearPendingNotice, a
            // parse error here propagates.
            language = JObject.Parse(File.ReadAllText(settingsPath))[StringTable.GetString160()]?.ToString() ?? StringTable.GetString158();
        }
        string languagePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, StringTable.GetString159(), language + StringTable.GetString161());
        if (File.Exists(languagePath))
        {
            texts = JObject.Parse(File.ReadAllText(languagePath));
            return;
        }
        // The fallback language file is read without an existence check, so File.ReadAllText
        // throws if it is absent.
        texts = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, StringTable.GetString159(), StringTable.GetString162())));
    }

    private void OnOpenClick(object sender, System.Windows.RoutedEventArgs e)
    {
        // Shell execute lets the operating system open the target by its association.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = StringTable.eQ(),
            UseShellExecute = true
        });
        base.Close();
    }

    private void OnLaterClick(object sender, System.Windows.RoutedEventArgs e)
    {
        string filePath = System.IO.Path.Combine(
            System.AppDomain.CurrentDomain.BaseDirectory,
            StringTable.GetString156());
        Newtonsoft.Json.Linq.JObject state;
        if (System.IO.File.Exists(filePath))
        {
            // A malformed existing settings file throws here instead of being replaced.
            state = JObject.Parse(System.IO.File.ReadAllText(filePath));
        }
        else
        {
            state = new Newtonsoft.Json.Linq.JObject();
        }
        // Other keys already in the file are kept; only this key is overwritten with the current
        // channel.
        state[StringTable.eq()] = this.GetChannel();
        System.IO.File.WriteAllText(filePath, state.ToString());
        base.Close();
    }

    private void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
    {
        this.PositionNearOwner();
    }
}
