/*
 * Shows a live process monitor: a one-second dispatcher timer samples whole-system CPU load in two
 * ways, lights two 20-cell bar meters, and rebuilds a list of the busiest 30 processes on a worker
 * thread. Per-process CPU percentages come from processor-time deltas that two id-keyed
 * dictionaries carry from one tick to the next, which is why each tick stops the timer until it
 * finishes. The list selection is tracked by process id, so it survives each rebuild and drives
 * the kill button. Loading starts the timer; unloading stops it and disposes the counter.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace DorteTia.Modules
{
    public partial class TaskManager : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Previous kernel+user and idle totals from GetSystemTimes; a zero total marks the first
        /// sample, which only seeds these values.
        /// </summary>
        private ulong previousTotalTime;
        private ulong previousIdleTime;
        private PerformanceCounter? cpuCounter;
        private readonly DispatcherTimer refreshTimer;
        private double scrollOffset;
        private const uint ShgfiIcon = 256;
        private const uint ShgfiSmallIcon = 1;
        /// <summary>
        /// Last TotalProcessorTime and UTC sample time per process id, read and updated on the
        /// worker thread during each refresh.
        /// </summary>
        private readonly Dictionary<int, TimeSpan> previousCpuTimes = new();
        private readonly Dictionary<int, DateTime> previousSampleTimes = new();
        private readonly int processorCount = Environment.ProcessorCount;
        /// <summary>
        /// Meter cells keyed by prefix, separator and 1-based index, so a refresh can set each
        /// cell's opacity without walking the panels.
        /// </summary>
        private readonly Dictionary<string, Border> meterCells = new();
        /// <summary>
        /// -1 means no selection; otherwise the id of the selected process, kept across list
        /// rebuilds.
        /// </summary>
        private int selectedProcessId = -1;

        /// <summary>
        /// A 64-bit tick count split into two 32-bit halves, as GetSystemTimes returns it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct FileTime
        {
            public uint LowPart;
            public uint HighPart;
        }

        /// <summary>
        /// Matches the native SHFILEINFO layout: the fixed 260 and 80 character buffers must stay
        /// this size for the marshalled struct size to be right.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct ShellFileInfo
        {
            public IntPtr IconHandle;
            public IntPtr IconIndex;
            public uint Attributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string DisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string TypeName;
        }

        [DllImport("kernel32.dll", EntryPoint = "GetSystemTimes", SetLastError = true)]
        private static extern bool GetSystemTimes(out FileTime idleTime, out FileTime kernelTime, out FileTime userTime);

        [DllImport("shell32.dll", EntryPoint = "SHGetFileInfo", CharSet = CharSet.Auto)]
        private static extern IntPtr SHGetFileInfo(string path, uint fileAttributes, ref ShellFileInfo fileInfo, uint fileInfoSize, uint flags);

        [DllImport("user32.dll", EntryPoint = "DestroyIcon", SetLastError = true)]
        private static extern bool DestroyIcon(IntPtr iconHandle);

        public TaskManager()
        {
            InitializeComponent();
            // The counter is optional; if creating it throws, the second readout and meter stay at
            // 0.
            try { cpuCounter = new PerformanceCounter(Strings.StringTable.GetString1028(), Strings.StringTable.GetString1029(), "_Total"); } catch { cpuCounter = null; }
            BuildMeter(TotalCpuCells, Strings.StringTable.GetString1030());
            BuildMeter(CounterCpuCells, Strings.StringTable.GetString1031());
            ProcessList.SelectionChanged += OnSelectionChanged;
            KillButton.Click += OnKillClick;
            CollectButton.Click += OnCollectClick;
            refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1000.0) };
            refreshTimer.Tick += OnRefreshTick;
        }

        private void OnLoaded(object sender, RoutedEventArgs e) { try { System.Media.SystemSounds.Exclamation.Play(); } catch { } refreshTimer.Start(); }
        /// <summary>
        /// Stopping the timer here and the IsLoaded check in the tick's finally together keep
        /// refreshes from running while the control is off screen.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e) { refreshTimer.Stop(); cpuCounter?.Dispose(); }

        private void BuildMeter(Panel panel, string prefix)
        {
            // Twenty cells, each standing for 5 percent of load.
            for (int index = 1; index <= 20; index++)
            {
                Border cell = new Border { Style = (Style)FindResource(Strings.StringTable.GetString1032()) };
                panel.Children.Add(cell);
                meterCells[$"{prefix}{Strings.StringTable.GetString188()}{index}"] = cell;
            }
        }

        private int GetTotalCpuUsage()
        {
            try
            {
                if (!GetSystemTimes(out FileTime idleTime, out FileTime kernelTime, out FileTime userTime)) return 0;
                // Joins the halves: high part shifted into the upper 32 bits, low part OR-ed in.
                ulong idle = ((ulong)idleTime.HighPart << 32) | idleTime.LowPart;
                ulong kernel = ((ulong)kernelTime.HighPart << 32) | kernelTime.LowPart;
                ulong user = ((ulong)userTime.HighPart << 32) | userTime.LowPart;
                // GetSystemTimes counts idle time inside kernel time, so kernel plus user is all
                // elapsed CPU time and idle is the unused share of it.
                ulong total = kernel + user;
                if (previousTotalTime == 0ul) { previousTotalTime = total; previousIdleTime = idle; return 0; }
                // Usage is the busy share of the interval: with totalDelta 1000 and idleDelta 250
                // the result is (1 - 0.25) * 100 = 75.
                ulong totalDelta = total - previousTotalTime;
                ulong idleDelta = idle - previousIdleTime;
                previousTotalTime = total;
                previousIdleTime = idle;
                // Two samples with no time between them would divide by zero, so this reports 0.
                if (totalDelta == 0ul) return 0;
                return (int)Math.Clamp(Math.Round((1.0 - (double)idleDelta / (double)totalDelta) * 100.0), 0.0, 100.0);
            }
            catch { return 0; }
        }

        private ImageSource? GetProcessIcon(Process process)
        {
            try
            {
                // MainModule can throw for protected processes; the outer catch turns that into no
                // icon.
                string? path = process.MainModule?.FileName;
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
                ShellFileInfo info = default;
                // A zero return or a zero handle means no icon.
                if (SHGetFileInfo(path, 0u, ref info, (uint)Marshal.SizeOf(info), ShgfiIcon | ShgfiSmallIcon) == IntPtr.Zero || info.IconHandle == IntPtr.Zero) return null;
                var image = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(info.IconHandle, Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
                // The bitmap holds its own copy of the pixels, so the native icon handle is
                // released right after conversion.
                DestroyIcon(info.IconHandle);
                // Freezing lets the image, created on a worker thread, be bound on the UI thread.
                image.Freeze();
                return image;
            }
            catch { return null; }
        }

        private async void OnRefreshTick(object? sender, EventArgs e)
        {
            // Stopping the timer while the async work runs keeps ticks from overlapping, so the
            // per-process dictionaries are never touched by two refreshes at once.
            refreshTimer.Stop();
            try
            {
                int totalCpu = GetTotalCpuUsage();
                int counterCpu = cpuCounter != null ? (int)Math.Clamp(Math.Round(cpuCounter.NextValue()), 0.0, 100.0) : 0;
                TotalCpuText.Text = totalCpu.ToString() + Strings.StringTable.GetString59();
                CounterCpuText.Text = counterCpu.ToString() + Strings.StringTable.GetString59();
                // Cell n lights when usage reaches n * 5: at 37 percent cells 1 to 7 light (35 ≤
                // 37) and cell 8 stays dim because it needs 40. Missing keys are skipped.
                for (int index = 1; index <= 20; index++)
                {
                    if (meterCells.TryGetValue($"{Strings.StringTable.GetString1401()}{index}", out Border? border))
                    {
                        border.Opacity = totalCpu >= index * 5 ? 1.0 : 0.12;
                    }

                    if (meterCells.TryGetValue($"{Strings.StringTable.GetString1402()}{index}", out Border? border2))
                    {
                        border2.Opacity = (counterCpu >= index * 5) ? 1.0 : 0.12;
                    }
                }

                var scrollViewer = FindScrollViewer(ProcessList);
                if (scrollViewer != null)
                {
                    // Saved before ItemsSource is replaced so the view can be returned to the same
                    // position afterwards.
                    scrollOffset = scrollViewer.VerticalOffset;
                }

                List<object> result = await Task.Run(() => LoadProcesses());
                ProcessList.ItemsSource = result;

                // Each rebuild makes new entry objects, so the selection is found again by
                // matching process id; if that process has left the list, nothing is selected.
                if (selectedProcessId != -1)
                {
                    object? obj = result.FirstOrDefault(IsSelectedProcess);
                    if (obj != null)
                    {
                        ProcessList.SelectedItem = obj;
                    }
                }

                if (scrollViewer != null)
                {
                    scrollViewer.ScrollToVerticalOffset(scrollOffset);
                }
            }
            catch
            {
            }
            finally
            {
                // The timer restarts only while the control is still loaded, even after a failed
                // refresh.
                if (IsLoaded)
                {
                    refreshTimer.Start();
                }
            }
        }

        private List<object> CollectProcesses()
        {
            List<object> result = new List<object>();
            foreach (Process current in System.Diagnostics.Process.GetProcesses())
            {
                try
                {
                    // Process id 0 is skipped.
                    if (current.Id == 0)
                    {
                        continue;
                    }

                    string processName = current.ProcessName;
                    int id = current.Id;
                    // Integer division floors to whole megabytes: 3,000,000,000 bytes gives 2861.
                    long memoryMb = current.WorkingSet64 / 1048576L;

                    System.Windows.Media.ImageSource? icon = null;
                    // Only processes above 50 MB get an icon, which keeps the shell lookups per
                    // refresh down.
                    if (memoryMb > 50)
                    {
                        try { icon = GetProcessIcon(current); } catch { }
                    }

                    double cpu = 0;
                    System.TimeSpan currentTime = System.TimeSpan.Zero;
                    try
                    {
                        currentTime = current.TotalProcessorTime;
                        // A process seen for the first time has no earlier sample and reports 0
                        // percent.
                        if (previousCpuTimes.TryGetValue(id, out var prev))
                        {
                            var prevTime = previousSampleTimes[id];
                            double elapsed = (System.DateTime.UtcNow - prevTime).TotalMilliseconds;
                            double delta = (currentTime - prev).TotalMilliseconds;
                            if (elapsed > 0)
                            {
                                // Processor time per wall-clock time, spread over all cores: 500
                                // ms of CPU over 1000 ms on 4 cores gives 12.5 percent.
                                cpu = (delta / elapsed) * 100.0 / processorCount;
                                cpu = System.Math.Clamp(cpu, 0, 100);
                            }
                        }
                        previousCpuTimes[id] = currentTime;
                        previousSampleTimes[id] = System.DateTime.UtcNow;
                    }
                    catch
                    {
                        cpu = 0;
                    }

                    result.Add(new ProcessEntry
                    {
                        Icon = icon,
                        Name = processName,
                        Id = id,
                        CpuPct = cpu.ToString(Strings.StringTable.GetString1033()) + Strings.StringTable.GetString59(),
                        Mem = memoryMb
                    });
                }
                catch
                {
                    // A process that exits or denies access while being read is left out of the
                    // list.
                    continue;
                }
                finally
                {
                    // Every Process object from GetProcesses is disposed, whether it was added,
                    // skipped or failed.
                    current.Dispose();
                }
            }
            // Sorts descending by the long-valued property named by the string table, read through
            // reflection, and keeps the first 30.
            return result.OrderByDescending((object c) => (long)c.GetType().GetProperty(Strings.StringTable.GetString1400())!.GetValue(c)!).Take(30).ToList();
        }

        private void OnCollectClick(object sender, RoutedEventArgs e)
        {
            try
            {
                System.GC.Collect();
                // Waiting for finalizers lets objects queued by the collection finish finalizing
                // before the beep signals completion.
                System.GC.WaitForPendingFinalizers();
                System.Media.SystemSounds.Beep.Play();
            }
            catch { }
        }

        private void OnKillClick(object sender, RoutedEventArgs e)
        {
            if (selectedProcessId == -1) return;
            try
            {
                using System.Diagnostics.Process process = System.Diagnostics.Process.GetProcessById(selectedProcessId);
                process.Kill();
                // Waits up to one second for the process to end; the selection is cleared
                // afterwards even if the kill failed.
                process.WaitForExit(1000);
                System.Media.SystemSounds.Asterisk.Play();
            }
            catch (System.Exception)
            {
            }
            selectedProcessId = -1;
        }

        private void OnShowMainClick(object sender, System.Windows.RoutedEventArgs e)
        {
            // Any failure, such as the main window not being a MainWindow, is ignored.
            try { ((MainWindow)System.Windows.Application.Current.MainWindow).ResetModules(); } catch { }
        }

        /// <summary>
        /// Depth-first search of the visual tree that returns the first ScrollViewer found, the
        /// element itself included.
        /// </summary>
        private System.Windows.Controls.ScrollViewer? FindScrollViewer(System.Windows.DependencyObject element)
        {
            if (element is System.Windows.Controls.ScrollViewer viewer) return viewer;
            for (int index = 0; index < System.Windows.Media.VisualTreeHelper.GetChildrenCount(element); index++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(element, index);
                var found = FindScrollViewer(child);
                if (found != null) return found;
            }
            return null;
        }

        private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A cleared selection leaves the stored id unchanged, so it can be reselected after
            // the next rebuild.
            if (this.ProcessList.SelectedItem != null)
            {
                var property = this.ProcessList.SelectedItem.GetType().GetProperty(Strings.StringTable.GetString1035());
                if (property != null) this.selectedProcessId = (int)property.GetValue(this.ProcessList.SelectedItem)!;
            }
        }

        private List<object> LoadProcesses() => this.CollectProcesses();

        /// <summary>
        /// Matches an entry to the stored selection by reading the id property through reflection;
        /// items lacking the property never match.
        /// </summary>
        private bool IsSelectedProcess(object item)
        {
            var property = item.GetType().GetProperty(Strings.StringTable.GetString1035());
            return property != null && (int)property.GetValue(item)! == this.selectedProcessId;
        }

        public class ProcessEntry
        {
            public System.Windows.Media.ImageSource? Icon { get; set; }
            public string Name { get; set; }
            public int Id { get; set; }
            public string CpuPct { get; set; }
            /// <summary>
            /// Working set in whole megabytes.
            /// </summary>
            public long Mem { get; set; }
        }
    }
}
