/*
 * Main window of a WPF performance helper. It reads CPU, RAM, free system-drive space, startup
 * entries, uptime, temp size and the largest processes into a PerformanceSnapshot on a thread-pool
 * thread, then scores it and picks one main cause. The finished snapshot is swapped into _snap on
 * the dispatcher and the current view is rebuilt from it, so every view shows static values until
 * the next refresh. Safe Optimize deletes old, small temp files up to a size cap and writes log
 * lines into _snap, then starts a refresh that carries those lines into the next snapshot. The
 * volatile flags _refreshing and _optimizing stop a second run of either operation from starting
 * while one is in flight.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using AtlasPlatform;
using Microsoft.Win32;

namespace AtlasPerformanceWpf
{
    /// <summary>
    /// Window derived from AtlasApp. It supplies the navigation rows, the views, the score and
    /// insights, and the command handlers; the inherited members it calls (NavigateTo,
    /// _currentView, _actions, SendHealthToGuardian and others) are not defined here.
    /// </summary>
    public class MainWindow : AtlasApp
    {
        /// <summary>
        /// Reported to the base through AppVer.
        /// </summary>
        private const string Version = "1.0.0";
        /// <summary>
        /// Latest published snapshot, read by every view builder. It is replaced as a whole only
        /// inside the dispatcher callback in RefreshAsync. It starts empty so views can render
        /// before the first collection finishes, with zero numbers and null strings.
        /// </summary>
        private PerformanceSnapshot _snap = new PerformanceSnapshot();
        /// <summary>
        /// Stays false until the first refresh lands. Until then GetAiHealthScore returns a fixed
        /// 88 and the hero card shows placeholder text instead of _snap's cause and reason.
        /// </summary>
        private volatile bool _loaded;
        /// <summary>
        /// Set on the caller's thread and cleared on the dispatcher after the swap. A refresh
        /// requested while it is set is dropped, not queued.
        /// </summary>
        private volatile bool _refreshing;
        /// <summary>
        /// Guards SafeOptimizeAsync against overlapping runs. The Optimize view also reads it when
        /// built, to choose the button label.
        /// </summary>
        private volatile bool _optimizing;

        /// <summary>
        /// Milliseconds since system start; ReadUptimeHours divides this into whole hours.
        /// </summary>
        [DllImport("kernel32.dll")] private static extern ulong GetTickCount64();

        protected override string AppName { get { return "ATLAS Performance™"; } }
        protected override string AppId { get { return "atlas-performance"; } }
        protected override string AppVer { get { return Version; } }
        protected override bool ShowLicenseUi() { return false; }

        /// <summary>
        /// Size and placement are set before BuildUi, and actions are registered before shortcuts
        /// are made. The first data refresh waits until the window has loaded.
        /// </summary>
        public MainWindow()
        {
            Title = AppName;
            SetWindowIcon();
            Width = 1220;
            Height = 780;
            MinWidth = 980;
            MinHeight = 640;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            BuildUi();
            InitActions();
            // This runs on every construction; nothing here checks for a first run. Saving a
            // shortcut at an existing path overwrites it.
            CreateShortcutFirstRun();
            Loaded += (_, __) =>
            {
                // ContextIdle waits until layout and input work are done, so the window shows its
                // placeholder state before the first refresh is queued.
                Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(() =>
                {
                    // An empty target makes the refresh re-render whatever view is current when it
                    // finishes.
                    RefreshAsync("");
                    // Each call has its own try, so a failure connecting does not skip the update
                    // check. Both stay off the UI thread.
                    ThreadPool.QueueUserWorkItem(state =>
                    {
                        try { ConnectToGuardian(); } catch { }
                        try { CheckUpdateAsync(); } catch { }
                    });
                }));
            };
        }

        protected override FrameworkElement BuildBrandIcon()
        {
            // 56×56 rounded tile with a diagonal gradient at 135 degrees, holding a large glyph
            // with a small caption overlaid near the bottom edge.
            var b = new Border { Width = 56, Height = 56, CornerRadius = new CornerRadius(16), Background = new LinearGradientBrush((Color)ColorConverter.ConvertFromString("#0ea5e9"), (Color)ColorConverter.ConvertFromString("#8b5cf6"), 135) };
            var g = new Grid();
            g.Children.Add(new TextBlock { Text = "\uE115", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 26, FontWeight = FontWeights.Bold, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, -2, 0, 0) });
            g.Children.Add(new TextBlock { Text = "AI", FontSize = 9, FontWeight = FontWeights.Black, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 7) });
            b.Child = g;
            return b;
        }

        /// <summary>
        /// Looks for the .ico beside the running assembly. If the file is missing or fails to load,
        /// the window keeps its default icon, because all exceptions are swallowed.
        /// </summary>
        private void SetWindowIcon()
        {
            try
            {
                string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string ico = Path.Combine(dir, "AtlasPerformance.ico");
                if (File.Exists(ico))
                    Icon = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri(ico, UriKind.Absolute));
            }
            catch { }
        }

        /// <summary>
        /// Creates .lnk files through the WScript.Shell COM object using late-bound InvokeMember
        /// calls, so no interop reference is needed. One try wraps both shortcuts, so an exception
        /// while making the desktop one also skips the Start Menu one. The icon location uses the
        /// ",0" index suffix and falls back to the executable's first icon when the .ico is absent.
        /// </summary>
        private void CreateShortcutFirstRun()
        {
            try
            {
                string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string exe = Assembly.GetExecutingAssembly().Location;
                string ico = Path.Combine(dir, "AtlasPerformance.ico");
                string iconLoc = File.Exists(ico) ? ico + ",0" : exe + ",0";
                Action<string> make = lnkPath =>
                {
                    // GetTypeFromProgID returns null when the ProgID is not registered, and
                    // CreateInstance then throws; the outer catch absorbs that.
                    object shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                    if (shell == null) return;
                    object sc = shell.GetType().InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnkPath });
                    sc.GetType().InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { exe });
                    sc.GetType().InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { dir });
                    sc.GetType().InvokeMember("Description", BindingFlags.SetProperty, null, sc, new object[] { "ATLAS Performance™ - AI Performance Optimizer" });
                    sc.GetType().InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[] { iconLoc });
                    // Nothing is written to disk until Save; the property sets above only change
                    // the in-memory shortcut object.
                    sc.GetType().InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
                };
                make(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "ATLAS Performance.lnk"));
                string startDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "RenreTor ATLAS");
                // The Programs subfolder may not exist yet, and saving a shortcut into a missing
                // folder fails, so it is created first.
                if (!Directory.Exists(startDir)) Directory.CreateDirectory(startDir);
                make(Path.Combine(startDir, "ATLAS Performance.lnk"));
            }
            catch { }
        }

        /// <summary>
        /// Each row holds an id, a glyph, an English label and a second-language label. The ids
        /// beginning with a bar have an empty glyph and no matching case in BuildView.
        /// </summary>
        protected override string[][] GetNavDefs()
        {
            return new string[][] {
                new[] { "|MAIN", "", "ATLAS PERFORMANCE", "ATLAS PERFORMANCE" },
                new[] { "Dashboard", "\uE80F", "Overview", "ภาพรวม" },
                new[] { "Diagnosis", "\uE710", "AI Diagnosis", "AI วิเคราะห์" },
                new[] { "Optimize", "\uE115", "Safe Optimize", "Optimize" },
                new[] { "Processes", "\uE972", "Processes", "โปรเซส" },
                new[] { "|APP", "", "APP", "แอป" },
                new[] { "Settings", "\uE713", "Settings", "ตั้งค่า" }
            };
        }

        /// <summary>
        /// Ids come from GetNavDefs. "Dashboard" and any unknown id fall through to the dashboard.
        /// </summary>
        protected override UIElement BuildView(string viewId)
        {
            switch (viewId)
            {
                case "Diagnosis": return BuildDiagnosisView();
                case "Optimize": return BuildOptimizeView();
                case "Processes": return BuildProcessesView();
                case "Settings": return BuildSettingsView();
                default: return BuildDashboardView();
            }
        }

        /// <summary>
        /// Starts at 100, takes off one penalty per metric by band, then clamps to 45..100.
        /// Example: RAM 78 (−12), CPU 65 (−8), startup 11 (−8), disk free 15 (−8), browser 1300 MB
        /// (−6) gives 58. The worst case is 100−22−18−15−16−12 = 17, which is clamped to 45. The
        /// bands match GetScoreFromSnapshot; only the fixed pre-load value differs.
        /// </summary>
        protected override int GetAiHealthScore()
        {
            if (!_loaded) return 88;
            int score = 100;
            if (_snap.RamPercent >= 85) score -= 22;
            else if (_snap.RamPercent >= 75) score -= 12;
            if (_snap.CpuPercent >= 80) score -= 18;
            else if (_snap.CpuPercent >= 60) score -= 8;
            if (_snap.StartupCount >= 16) score -= 15;
            else if (_snap.StartupCount >= 10) score -= 8;
            if (_snap.DiskFreePercent <= 10) score -= 16;
            else if (_snap.DiskFreePercent <= 18) score -= 8;
            if (_snap.BrowserRamMb >= 2500) score -= 12;
            else if (_snap.BrowserRamMb >= 1200) score -= 6;
            return Math.Max(45, Math.Min(100, score));
        }

        /// <summary>
        /// Rows of glyph, label, value and color. The RAM, startup and browser color cut-offs (80%,
        /// 12, 1500 MB) are separate from the scoring bands and match the dashboard metric cards.
        /// </summary>
        protected override string[][] GetAiInsights()
        {
            return new string[][] {
                new[] { "\uE115", "Score", GetAiHealthScore().ToString(), ScoreColor() },
                new[] { "\uE972", "RAM", _snap.RamPercent + "%", _snap.RamPercent >= 80 ? "#f59e0b" : "#22c55e" },
                new[] { "\uE7E8", "Startup", _snap.StartupCount.ToString(), _snap.StartupCount >= 12 ? "#f59e0b" : "#38bdf8" },
                new[] { "\uE80B", "Browser RAM", _snap.BrowserRamMb + " MB", _snap.BrowserRamMb >= 1500 ? "#f59e0b" : "#22c55e" }
            };
        }

        /// <summary>
        /// Keys are looked up in the inherited _actions map; refresh re-renders the view the user
        /// is on.
        /// </summary>
        protected override void RegisterActions()
        {
            _actions["performance.refresh"] = () => RefreshAsync(_currentView);
            _actions["performance.optimize"] = () => SafeOptimizeAsync();
            _actions["performance.taskmgr"] = () => OpenTaskManager();
        }

        /// <summary>
        /// Both handled commands restore and activate the window before navigating, so a minimized
        /// or hidden window comes forward. Any other command goes to the base handler.
        /// </summary>
        protected override void OnGuardianCommand(string cmd)
        {
            if (cmd == "performance.optimize")
            {
                Show(); WindowState = WindowState.Normal; Activate();
                NavigateTo("Optimize");
            }
            else if (cmd == "performance.show" || cmd == "show")
            {
                Show(); WindowState = WindowState.Normal; Activate();
                NavigateTo("Dashboard");
            }
            else base.OnGuardianCommand(cmd);
        }

        /// <summary>
        /// Collection runs on a pool thread. Publishing and navigation run on the dispatcher at
        /// Background priority. The health report is queued as a further pool item, so sending it
        /// does not delay publishing.
        /// </summary>
        private void RefreshAsync(string targetView)
        {
            // Drops the call rather than waiting, so a Refresh click during a running collection
            // does nothing.
            if (_refreshing) return;
            _refreshing = true;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                PerformanceSnapshot next;
                // Any exception in collection yields a placeholder snapshot with localized "still
                // reading" text and zero metrics, so publishing and navigation still happen.
                try { next = CollectSnapshot(); }
                catch { next = new PerformanceSnapshot { MainCause = "ยังอ่านข้อมูลไม่ครบ", MainReason = "ระบบกำลังเริ่มต้น", SafeAction = "ลอง Refresh อีกครั้ง", ScoreColor = "#64748b" }; }
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    // A fresh snapshot starts with an empty log, so the existing lines are copied
                    // over. SafeOptimizeAsync also edits the log on the dispatcher, so the two
                    // never touch the list at the same time.
                    next.OptimizeLog.AddRange(_snap.OptimizeLog);
                    _snap = next;
                    // _loaded is set before navigating so the rebuilt view shows real values
                    // instead of placeholders.
                    _loaded = true;
                    _refreshing = false;
                    if (!string.IsNullOrEmpty(targetView)) NavigateTo(targetView);
                    else NavigateTo(_currentView);
                }));
                // Uses next rather than _snap, because the dispatcher swap may not have run yet
                // when this item starts. The payload is a flat key, value, key, value array.
                ThreadPool.QueueUserWorkItem(__ =>
                {
                    try { SendHealthToGuardian(new[] { "performanceScore", GetScoreFromSnapshot(next).ToString(), "mainCause", next.MainCause ?? "", "ram", next.RamPercent.ToString(), "startup", next.StartupCount.ToString() }); }
                    catch { }
                });
            });
        }

        /// <summary>
        /// Blocks for at least the 350 ms CPU sample plus WMI, registry, file and process
        /// enumeration, so it must stay off the UI thread. Each reader returns 0 or empty on its
        /// own failure, so a partial snapshot is still produced.
        /// </summary>
        private PerformanceSnapshot CollectSnapshot()
        {
            var s = new PerformanceSnapshot();
            s.CpuPercent = ReadCpuPercent();
            s.RamPercent = ReadRamPercent();
            s.DiskFreePercent = ReadDiskFreePercent();
            s.StartupCount = CountStartupItems();
            s.UptimeHours = ReadUptimeHours();
            s.TempMb = EstimateTempMb();
            s.Processes = ReadTopProcesses();
            // Sums only browser processes that made the top-30 list of 40 MB or more, so smaller
            // browser processes are not counted.
            s.BrowserRamMb = s.Processes.Where(p => p.IsBrowser).Sum(p => p.RamMb);
            s.HighRamProcessCount = s.Processes.Count(p => p.RamMb >= 400);
            BuildDiagnosis(s);
            return s;
        }

        /// <summary>
        /// Picks one main cause by first match in this order: RAM ≥82, startup ≥12, disk free ≤18,
        /// CPU ≥70, otherwise healthy. For example, RAM 90 with CPU 95 reports RAM pressure only.
        /// These cut-offs are separate from the score bands.
        /// </summary>
        private void BuildDiagnosis(PerformanceSnapshot s)
        {
            if (s.RamPercent >= 82)
            {
                s.MainCause = T("RAM pressure", "RAM ใช้งานสูง");
                s.MainReason = T("Memory is the strongest signal right now. Browser tabs or heavy apps may make Windows feel slow.", "สัญญาณหลักตอนนี้คือ RAM สูง แอปหรือ browser tabs อาจทำให้ Windows หน่วง");
                s.SafeAction = T("Review high-RAM apps before closing anything.", "ตรวจแอปที่ใช้ RAM สูงก่อนปิดอะไร");
                s.ScoreColor = "#f59e0b";
            }
            else if (s.StartupCount >= 12)
            {
                s.MainCause = T("Heavy startup", "Startup เยอะ");
                s.MainReason = T("Many apps start with Windows. This makes the beginning of the day feel heavier.", "มีหลายแอปเปิดพร้อม Windows ทำให้ช่วงเริ่มวันหนักขึ้น");
                s.SafeAction = T("Use ATLAS Startup to delay safe apps.", "ใช้ ATLAS Startup เพื่อเปิดบางแอปทีหลังอย่างปลอดภัย");
                s.ScoreColor = "#a78bfa";
            }
            else if (s.DiskFreePercent <= 18)
            {
                s.MainCause = T("Low free disk", "พื้นที่ว่างเริ่มน้อย");
                s.MainReason = T("Windows needs free disk space for updates, cache, and temporary work.", "Windows ต้องใช้พื้นที่ว่างสำหรับ update, cache และไฟล์ชั่วคราว");
                s.SafeAction = T("Use ATLAS Clear only if the analysis shows clear reclaimable space.", "ใช้ ATLAS Clear เมื่อมีพื้นที่ที่ควรจัดการจริง");
                s.ScoreColor = "#38bdf8";
            }
            else if (s.CpuPercent >= 70)
            {
                s.MainCause = T("High CPU activity", "CPU ใช้งานสูง");
                s.MainReason = T("A process may be working in the background. It is safer to inspect before forcing anything.", "อาจมีโปรเซสทำงานเบื้องหลัง ควรตรวจดูก่อนบังคับปิด");
                s.SafeAction = T("Open Task Manager and review top processes.", "เปิด Task Manager เพื่อตรวจโปรเซสที่ใช้งานสูง");
                s.ScoreColor = "#ef4444";
            }
            else
            {
                s.MainCause = T("System looks healthy", "ระบบดูพร้อมทำงาน");
                s.MainReason = T("No major performance pressure is visible. You do not need to optimize now.", "ยังไม่เห็นแรงกดดันด้านประสิทธิภาพที่สำคัญ ตอนนี้ยังไม่จำเป็นต้อง Optimize");
                s.SafeAction = T("Keep monitoring. No action is required.", "ติดตามต่อได้ ยังไม่ต้องทำอะไร");
                s.ScoreColor = "#22c55e";
            }
            // Five insight lines, in a fixed order, that the Diagnosis view renders as title-only
            // cards.
            s.Insights.Add(T("ตอนนี้ผมเห็นอะไร: ", "ตอนนี้ผมเห็นอะไร: ") + s.MainCause);
            s.Insights.Add(T("ทำไมถึงสำคัญ: ", "ทำไมถึงสำคัญ: ") + s.MainReason);
            // Chosen from the snapshot's own score: below 82 gives the review advice. Example: RAM
            // 86 (−22) with everything else healthy gives 78, so review is advised.
            s.Insights.Add(T("ควรทำไหม: ", "ควรทำไหม: ") + (GetScoreFromSnapshot(s) < 82 ? T("ควรตรวจและทำเฉพาะรายการที่ปลอดภัย", "ควรตรวจและทำเฉพาะรายการที่ปลอดภัย") : T("ยังไม่จำเป็น", "ยังไม่จำเป็น")));
            s.Insights.Add(T("ถ้าทำแล้วจะได้อะไร: ", "ถ้าทำแล้วจะได้อะไร: ") + T("ลดภาระตอนเปิดเครื่อง เพิ่มพื้นที่ชั่วคราว และเห็นแอปที่กิน RAM ชัดขึ้น", "ลดภาระตอนเปิดเครื่อง เพิ่มพื้นที่ชั่วคราว และเห็นแอปที่กิน RAM ชัดขึ้น"));
            s.Insights.Add(T("ถ้ายังไม่ทำก็ไม่เป็นไร เพราะ: ", "ถ้ายังไม่ทำก็ไม่เป็นไร เพราะ: ") + T("Performance จะไม่บังคับแก้เมื่อยังไม่มีสัญญาณชัดเจน", "Performance จะไม่บังคับแก้เมื่อยังไม่มีสัญญาณชัดเจน"));
            // The plan always has these two entries, plus up to two conditional ones below, so it
            // holds two to four items.
            s.OptimizePlan.Add(T("Clear safe temporary files older than 24 hours", "ล้างไฟล์ temp ที่ปลอดภัยและเก่ากว่า 24 ชั่วโมง"));
            s.OptimizePlan.Add(T("Review high RAM apps without closing them automatically", "ตรวจแอปที่ใช้ RAM สูง โดยไม่ปิดให้อัตโนมัติ"));
            if (s.StartupCount >= 10) s.OptimizePlan.Add(T("Open ATLAS Startup to delay safe startup apps", "เปิด ATLAS Startup เพื่อเปิดบางแอปทีหลังอย่างปลอดภัย"));
            if (s.DiskFreePercent <= 18) s.OptimizePlan.Add(T("Recommend ATLAS Clear for deeper storage cleanup", "แนะนำ ATLAS Clear สำหรับการจัดพื้นที่เชิงลึก"));
        }

        /// <summary>
        /// Same bands and clamp as GetAiHealthScore, but scores the snapshot passed in. That lets
        /// the pool thread score a snapshot before it is published, and it has no pre-load default.
        /// </summary>
        private int GetScoreFromSnapshot(PerformanceSnapshot s)
        {
            int score = 100;
            if (s.RamPercent >= 85) score -= 22;
            else if (s.RamPercent >= 75) score -= 12;
            if (s.CpuPercent >= 80) score -= 18;
            else if (s.CpuPercent >= 60) score -= 8;
            if (s.StartupCount >= 16) score -= 15;
            else if (s.StartupCount >= 10) score -= 8;
            if (s.DiskFreePercent <= 10) score -= 16;
            else if (s.DiskFreePercent <= 18) score -= 8;
            if (s.BrowserRamMb >= 2500) score -= 12;
            else if (s.BrowserRamMb >= 1200) score -= 6;
            return Math.Max(45, Math.Min(100, score));
        }

        /// <summary>
        /// Built afresh on each navigation from _snap; values change only when a refresh finishes
        /// and navigates again.
        /// </summary>
        private UIElement BuildDashboardView()
        {
            var scroller = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            var root = PageRoot();
            scroller.Content = root;
            root.Children.Add(TitleBlock("ATLAS Performance™", T("AI Performance Optimizer that explains why the computer feels slow.", "AI Performance Optimizer ที่อธิบายว่าเครื่องช้าเพราะอะไร")));
            root.Children.Add(BuildHero());
            var metrics = new WrapPanel { Margin = new Thickness(0, 0, 0, 14) };
            metrics.Children.Add(Metric("\uE115", T("Performance Score", "คะแนน Performance"), GetAiHealthScore().ToString(), ScoreColor()));
            metrics.Children.Add(Metric("\uE972", "RAM", _snap.RamPercent + "%", _snap.RamPercent >= 80 ? "#f59e0b" : "#22c55e"));
            metrics.Children.Add(Metric("\uE7E8", "Startup", _snap.StartupCount.ToString(), _snap.StartupCount >= 12 ? "#f59e0b" : "#38bdf8"));
            metrics.Children.Add(Metric("\uE80B", "Browser RAM", _snap.BrowserRamMb + " MB", _snap.BrowserRamMb >= 1500 ? "#f59e0b" : "#22c55e"));
            root.Children.Add(metrics);
            var actions = new WrapPanel { Margin = new Thickness(0, 0, 0, 16) };
            actions.Children.Add(ActionButton(T("Safe Optimize", "Optimize แบบปลอดภัย"), "#8b5cf6", () => NavigateTo("Optimize")));
            actions.Children.Add(ActionButton(T("AI Diagnosis", "AI วิเคราะห์"), "#38bdf8", () => NavigateTo("Diagnosis")));
            // Passes "Dashboard" so the refresh returns here even if the user has moved on by the
            // time it finishes.
            actions.Children.Add(ActionButton(T("Refresh", "รีเฟรช"), "#22c55e", () => RefreshAsync("Dashboard")));
            root.Children.Add(actions);
            // Before the first load MainCause and MainReason are null, which concatenate as empty,
            // and the null color falls back.
            root.Children.Add(GuideCard("\uE710", T("What I see now", "ตอนนี้ผมเห็นอะไร"), _snap.MainCause + " — " + _snap.MainReason, _snap.ScoreColor ?? "#38bdf8"));
            return scroller;
        }

        /// <summary>
        /// Two-column card: the text column takes the remaining width and the score tile sizes to
        /// its content.
        /// </summary>
        private UIElement BuildHero()
        {
            var card = new Border
            {
                Background = B("#111827"), BorderBrush = B("#263244"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(16), Padding = new Thickness(22), Margin = new Thickness(0, 0, 0, 18)
            };
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var left = new StackPanel();
            // Before the first load the hero shows fixed "checking" text in place of the
            // snapshot's cause and reason.
            left.Children.Add(new TextBlock { Text = _loaded ? _snap.MainCause : T("Checking performance...", "กำลังตรวจ Performance..."), FontSize = 26, FontWeight = FontWeights.Black, Foreground = PrimaryText(), Margin = new Thickness(0, 0, 0, 6) });
            left.Children.Add(new TextBlock { Text = _loaded ? _snap.MainReason : T("ATLAS Performance is reading CPU, RAM, startup, disk and browser memory.", "ATLAS Performance กำลังอ่าน CPU, RAM, Startup, Disk และ Browser RAM"), FontSize = 13, Foreground = B("#94a3b8"), TextWrapping = TextWrapping.Wrap });
            left.Children.Add(new TextBlock { Text = T("Safe action: ", "สิ่งที่ปลอดภัย: ") + (_snap.SafeAction ?? ""), FontSize = 12, FontWeight = FontWeights.Bold, Foreground = B(_snap.ScoreColor ?? "#38bdf8"), Margin = new Thickness(0, 12, 0, 0), TextWrapping = TextWrapping.Wrap });
            g.Children.Add(left);
            var score = new Border
            {
                Width = 150, Height = 116, CornerRadius = new CornerRadius(16),
                Background = Ba(ScoreColor(), 22), BorderBrush = Ba(ScoreColor(), 112), BorderThickness = new Thickness(1),
                Margin = new Thickness(20, 0, 0, 0)
            };
            var sp = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            sp.Children.Add(new TextBlock { Text = GetAiHealthScore().ToString(), FontSize = 42, FontWeight = FontWeights.Black, Foreground = B(ScoreColor()), HorizontalAlignment = HorizontalAlignment.Center });
            sp.Children.Add(new TextBlock { Text = T("Performance", "Performance"), FontSize = 11, Foreground = B("#94a3b8"), HorizontalAlignment = HorizontalAlignment.Center });
            score.Child = sp;
            Grid.SetColumn(score, 1);
            g.Children.Add(score);
            card.Child = g;
            return card;
        }

        /// <summary>
        /// Insight cards pass an empty body, which GuideCard skips, so each line shows as a single
        /// bold title.
        /// </summary>
        private UIElement BuildDiagnosisView()
        {
            var scroller = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            var root = PageRoot();
            scroller.Content = root;
            root.Children.Add(TitleBlock(T("AI Diagnosis", "AI วิเคราะห์"), T("ATLAS starts from understanding, not from a scan button.", "ATLAS เริ่มจากความเข้าใจ ไม่ใช่เริ่มจากปุ่ม Scan")));
            foreach (var line in _snap.Insights)
                root.Children.Add(GuideCard("\uE710", line, "", "#38bdf8"));
            root.Children.Add(GuideCard("\uE115", T("Main recommendation", "คำแนะนำหลัก"), _snap.SafeAction ?? "", _snap.ScoreColor ?? "#22c55e"));
            return scroller;
        }

        /// <summary>
        /// Layout is plan items, then buttons, then log lines, newest run first, because
        /// SafeOptimizeAsync inserts each run at index 0.
        /// </summary>
        private UIElement BuildOptimizeView()
        {
            var scroller = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            var root = PageRoot();
            scroller.Content = root;
            root.Children.Add(TitleBlock(T("Safe Optimize", "Optimize แบบปลอดภัย"), T("One click, but only for reversible and low-risk actions.", "กดครั้งเดียว แต่ทำเฉพาะสิ่งที่ปลอดภัยและความเสี่ยงต่ำ")));
            foreach (var item in _snap.OptimizePlan)
                root.Children.Add(GuideCard("\uE73E", item, T("ATLAS will explain before doing anything risky.", "ATLAS จะอธิบายก่อนทำสิ่งที่เสี่ยง"), "#8b5cf6"));
            var actions = new WrapPanel { Margin = new Thickness(0, 10, 0, 16) };
            // The label is fixed when the view is built. SafeOptimizeAsync sets _optimizing before
            // navigating here, so the rebuilt view shows the busy label.
            actions.Children.Add(ActionButton(_optimizing ? T("Optimizing...", "กำลัง Optimize...") : T("Run Safe Optimize", "เริ่ม Optimize แบบปลอดภัย"), "#8b5cf6", () => SafeOptimizeAsync()));
            // Companion executables are launched from the folder holding this assembly.
            actions.Children.Add(ActionButton(T("Open ATLAS Startup", "เปิด ATLAS Startup"), "#a78bfa", () => LaunchSibling("AtlasStartup.exe")));
            actions.Children.Add(ActionButton(T("Open ATLAS Clear", "เปิด ATLAS Clear"), "#38bdf8", () => LaunchSibling("DriveClearPro.exe")));
            actions.Children.Add(ActionButton(T("Task Manager", "Task Manager"), "#22c55e", () => OpenTaskManager()));
            root.Children.Add(actions);
            foreach (var log in _snap.OptimizeLog)
                root.Children.Add(GuideCard("\uE73E", log, "", "#22c55e"));
            return scroller;
        }

        /// <summary>
        /// Shows at most 18 of the up to 30 collected processes, already sorted by RAM descending.
        /// Cards for 700 MB and above use the warning color.
        /// </summary>
        private UIElement BuildProcessesView()
        {
            var scroller = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            var root = PageRoot();
            scroller.Content = root;
            root.Children.Add(TitleBlock(T("Processes", "โปรเซส"), T("High memory apps are shown for review. ATLAS Performance will not close them automatically.", "แสดงแอปที่ใช้ RAM สูงเพื่อให้ตรวจสอบ ATLAS Performance จะไม่ปิดให้อัตโนมัติ")));
            foreach (var p in _snap.Processes.Take(18))
            {
                string sub = "PID " + p.Id + " · " + p.RamMb + " MB" + (p.IsBrowser ? T(" · Browser", " · Browser") : "");
                root.Children.Add(GuideCard(p.IsBrowser ? "\uE80B" : "\uE972", p.Name, sub, p.RamMb >= 700 ? "#f59e0b" : "#38bdf8"));
            }
            return scroller;
        }

        /// <summary>
        /// Static text with no scroller and nothing read from the snapshot.
        /// </summary>
        private UIElement BuildSettingsView()
        {
            var root = PageRoot();
            root.Children.Add(TitleBlock(T("Settings", "ตั้งค่า"), T("Performance helper settings.", "ตั้งค่าผู้ช่วย Performance")));
            root.Children.Add(GuideCard("\uE72E", T("Safe by default", "ปลอดภัยเป็นค่าเริ่มต้น"), T("ATLAS Performance does not kill processes, disable services, or delete user files automatically.", "ATLAS Performance ไม่ kill process ไม่ปิด service และไม่ลบไฟล์ผู้ใช้อัตโนมัติ"), "#22c55e"));
            root.Children.Add(GuideCard("\uE710", "Product Principle", T("ไม่ใช่แค่สแกน แต่ต้องเข้าใจ อธิบาย และดูแล", "ไม่ใช่แค่สแกน แต่ต้องเข้าใจ อธิบาย และดูแล"), "#38bdf8"));
            return root;
        }

        /// <summary>
        /// Only the temp cleanup changes anything on disk; the other log lines are advice based on
        /// the current snapshot. Results are written to the log on the dispatcher and followed by a
        /// refresh.
        /// </summary>
        private void SafeOptimizeAsync()
        {
            if (_optimizing) return;
            _optimizing = true;
            // Navigating after setting the flag makes the Optimize view rebuild with its busy
            // label.
            NavigateTo("Optimize");
            ThreadPool.QueueUserWorkItem(_ =>
            {
                var logs = new List<string>();
                try
                {
                    // Files must be at least 24 hours old, and deletion stops once about 180 MB
                    // has been removed.
                    long cleaned = ClearSafeTempFiles(24, 180);
                    logs.Add(T("Cleared safe temporary files: ", "ล้างไฟล์ temp ที่ปลอดภัย: ") + cleaned + " MB");
                }
                catch (Exception ex) { logs.Add(T("Temp cleanup skipped: ", "ข้ามการล้าง temp: ") + ex.Message); }
                // These thresholds read _snap from the pool thread, using whatever snapshot was
                // published when the run started.
                if (_snap.StartupCount >= 10) logs.Add(T("Startup looks heavy. Open ATLAS Startup to delay safe apps.", "Startup ค่อนข้างเยอะ แนะนำเปิด ATLAS Startup เพื่อเปิดบางแอปทีหลัง"));
                if (_snap.BrowserRamMb >= 1200) logs.Add(T("Browser RAM is high. Review browser tabs before closing anything.", "Browser ใช้ RAM สูง ควรตรวจ tabs ก่อนปิดอะไร"));
                if (_snap.DiskFreePercent <= 18) logs.Add(T("Disk free space is low. Use ATLAS Clear for deeper storage analysis.", "พื้นที่ว่างน้อย แนะนำใช้ ATLAS Clear วิเคราะห์พื้นที่เชิงลึก"));
                // A count of 1 means only the cleanup line (success or skip) was added and no
                // advice applied, so the healthy note is added only when the score is also 85 or
                // more.
                if (logs.Count == 1 && GetAiHealthScore() >= 85) logs.Add(T("Everything looks healthy. No aggressive optimization was needed.", "ระบบดูดีอยู่แล้ว จึงไม่ทำ optimization แบบรุนแรง"));
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    // Newest run's lines go to the top of the log. The refresh that follows
                    // carries the log into its new snapshot.
                    _snap.OptimizeLog.InsertRange(0, logs);
                    // Cleared before RefreshAsync so the Optimize view rebuilt after the refresh
                    // shows the normal button label.
                    _optimizing = false;
                    RefreshAsync("Optimize");
                }));
            });
        }

        /// <summary>
        /// Walks each temp root and deletes files last written before the cutoff and no larger than
        /// 30 MB. Locked or protected files throw and are skipped. The cap is checked before each
        /// file, so the total can pass it by up to one file. Example with a 180 MB cap: after 170
        /// MB a 25 MB file is still deleted, giving 195 MB, and then the loop stops. The result is
        /// whole megabytes, rounded down.
        /// </summary>
        private long ClearSafeTempFiles(int olderThanHours, int maxMb)
        {
            // The long literals keep the multiplication in 64-bit arithmetic.
            long maxBytes = maxMb * 1024L * 1024L;
            long deleted = 0;
            DateTime cutoff = DateTime.Now.AddHours(-olderThanHours);
            var roots = new List<string>();
            try { roots.Add(Path.GetTempPath()); } catch { }
            try { roots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Temp")); } catch { }
            foreach (string root in roots.Distinct())
            {
                // A root that failed to resolve or does not exist is skipped instead of throwing.
                if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) continue;
                foreach (string file in SafeEnumerateFiles(root))
                {
                    // This leaves only the current root's loop. Any later root breaks on its first
                    // file because the total is already over the cap.
                    if (deleted >= maxBytes) break;
                    try
                    {
                        var info = new FileInfo(file);
                        if (!info.Exists || info.LastWriteTime > cutoff || info.Length > 30L * 1024 * 1024) continue;
                        long sz = info.Length;
                        info.Delete();
                        deleted += sz;
                    }
                    catch { }
                }
            }
            // 1,048,576 bytes per MB; integer division drops the remainder, so 1.9 MB reports as
            // 1.
            return deleted / 1048576L;
        }

        /// <summary>
        /// Depth-first walk using an explicit stack instead of recursion. Files are yielded lazily,
        /// so a caller that stops early, through Take or break, stops the walk too. A directory
        /// whose listing fails contributes nothing, and the walk continues with the others.
        /// </summary>
        private IEnumerable<string> SafeEnumerateFiles(string root)
        {
            var stack = new Stack<string>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                string dir = stack.Pop();
                string[] files = new string[0];
                string[] subs = new string[0];
                // The listings are taken into arrays inside try blocks and yielded afterwards,
                // because C# does not allow yield return inside a try that has a catch clause.
                try { files = Directory.GetFiles(dir); } catch { }
                foreach (var f in files)
                    yield return f;
                try { subs = Directory.GetDirectories(dir); } catch { }
                foreach (var s in subs)
                    stack.Push(s);
            }
        }

        /// <summary>
        /// The first NextValue of a rate counter has no earlier sample to compare with, so a second
        /// read 350 ms later gives the real value. This blocks the calling thread for that time.
        /// The result is clamped to 0..100, and any failure reads as 0.
        /// </summary>
        private int ReadCpuPercent()
        {
            try
            {
                using (var c = new PerformanceCounter("Processor", "% Processor Time", "_Total"))
                {
                    c.NextValue(); Thread.Sleep(350);
                    return Math.Max(0, Math.Min(100, (int)Math.Round(c.NextValue())));
                }
            }
            catch { return 0; }
        }

        /// <summary>
        /// Both WMI values are in kilobytes and only the first result row is used. Used percent is
        /// (total − free) × 100 / total, rounded. Example: 16,000,000 total and 4,000,000 free
        /// gives 75. A zero total returns 0 instead of dividing by zero.
        /// </summary>
        private int ReadRamPercent()
        {
            try
            {
                ulong total = 0, free = 0;
                using (var s = new ManagementObjectSearcher("SELECT TotalVisibleMemorySize,FreePhysicalMemory FROM Win32_OperatingSystem"))
                foreach (ManagementObject o in s.Get())
                {
                    total = Convert.ToUInt64(o["TotalVisibleMemorySize"]);
                    free = Convert.ToUInt64(o["FreePhysicalMemory"]);
                    break;
                }
                if (total == 0) return 0;
                return (int)Math.Round((total - free) * 100.0 / total);
            }
            catch { return 0; }
        }

        /// <summary>
        /// Measures the drive that holds the Windows folder. AvailableFreeSpace is space usable by
        /// the current user. Example: 50 GB available on a 250 GB drive gives 20.
        /// </summary>
        private int ReadDiskFreePercent()
        {
            try
            {
                string drive = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
                var info = new DriveInfo(drive);
                if (info.TotalSize <= 0) return 0;
                return (int)Math.Round(info.AvailableFreeSpace * 100.0 / info.TotalSize);
            }
            catch { return 0; }
        }

        /// <summary>
        /// Adds value names under the per-user and machine-wide Run keys and every file in the
        /// user's Startup folder. Each source has its own try, so an unreadable one adds 0 without
        /// losing the others.
        /// </summary>
        private int CountStartupItems()
        {
            int count = 0;
            try { using (var k = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run")) if (k != null) count += k.GetValueNames().Length; } catch { }
            try { using (var k = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run")) if (k != null) count += k.GetValueNames().Length; } catch { }
            try { string startup = Environment.GetFolderPath(Environment.SpecialFolder.Startup); if (Directory.Exists(startup)) count += Directory.GetFiles(startup).Length; } catch { }
            return count;
        }

        /// <summary>
        /// 3,600,000 ms per hour; integer division rounds down, so 59 minutes of uptime reads as 0.
        /// </summary>
        private int ReadUptimeHours()
        {
            try { return (int)Math.Max(0, GetTickCount64() / 3600000UL); } catch { return 0; }
        }

        /// <summary>
        /// Takes at most 2000 files per root, so very large temp folders are undercounted.
        /// Unreadable files add nothing.
        /// </summary>
        private long EstimateTempMb()
        {
            long total = 0;
            string[] roots = { Path.GetTempPath(), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Temp") };
            foreach (string r in roots.Distinct())
            {
                if (!Directory.Exists(r)) continue;
                foreach (var f in SafeEnumerateFiles(r).Take(2000))
                {
                    try { total += new FileInfo(f).Length; } catch { }
                }
            }
            return total / 1048576L;
        }

        /// <summary>
        /// Keeps processes with a working set of at least 40 MB. A process is marked as a browser
        /// when its lower-cased name contains any of the listed names. Returns the 30 largest,
        /// sorted descending.
        /// </summary>
        private List<ProcessInfo> ReadTopProcesses()
        {
            string[] browserNames = { "chrome", "msedge", "firefox", "brave", "opera", "vivaldi" };
            var list = new List<ProcessInfo>();
            foreach (Process p in Process.GetProcesses())
            {
                try
                {
                    int ram = (int)(p.WorkingSet64 / 1048576L);
                    // continue inside the try still runs the finally, so skipped processes are
                    // disposed too.
                    if (ram < 40) continue;
                    string name = p.ProcessName;
                    list.Add(new ProcessInfo { Name = name, Id = p.Id, RamMb = ram, IsBrowser = browserNames.Any(w => name.ToLowerInvariant().Contains(w)) });
                }
                catch { }
                finally { p.Dispose(); }
            }
            return list.OrderByDescending(x => x.RamMb).Take(30).ToList();
        }

        /// <summary>
        /// Shows a message when the executable is missing. A failure while starting it is swallowed
        /// without any message.
        /// </summary>
        private void LaunchSibling(string exeName)
        {
            try
            {
                string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string path = Path.Combine(dir, exeName);
                if (File.Exists(path)) Process.Start(path);
                else MessageBox.Show(T("This companion app is not in the same folder yet.", "ยังไม่พบโปรแกรมนี้ในโฟลเดอร์เดียวกัน"), AppName, MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
            catch { }
        }

        private StackPanel PageRoot() { return new StackPanel { Margin = new Thickness(28, 24, 28, 28) }; }

        private UIElement TitleBlock(string title, string subtitle)
        {
            var sp = new StackPanel { Margin = new Thickness(0, 0, 0, 20) };
            sp.Children.Add(new TextBlock { Text = title, FontSize = 26, FontWeight = FontWeights.Black, Foreground = PrimaryText(), Margin = new Thickness(0, 0, 0, 5) });
            sp.Children.Add(new TextBlock { Text = subtitle, FontSize = 13, Foreground = B("#94a3b8"), TextWrapping = TextWrapping.Wrap });
            return sp;
        }

        /// <summary>
        /// The fixed 210 width lets the surrounding WrapPanel flow the cards into rows.
        /// </summary>
        private UIElement Metric(string icon, string label, string value, string color)
        {
            var card = new Border { Width = 210, Background = B("#111827"), BorderBrush = B("#263244"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(16), Margin = new Thickness(0, 0, 12, 12) };
            var sp = new StackPanel();
            sp.Children.Add(new TextBlock { Text = icon, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 19, Foreground = B(color), Margin = new Thickness(0, 0, 0, 12) });
            sp.Children.Add(new TextBlock { Text = value, FontSize = 25, FontWeight = FontWeights.Black, Foreground = PrimaryText() });
            sp.Children.Add(new TextBlock { Text = label, FontSize = 11, Foreground = B("#64748b") });
            card.Child = sp;
            return card;
        }

        /// <summary>
        /// The body line is added only when non-blank, which gives title-only cards for insights,
        /// processes without detail, and log lines.
        /// </summary>
        private UIElement GuideCard(string icon, string title, string body, string color)
        {
            var card = new Border { Background = B("#111827"), BorderBrush = Ba(color, 80), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(16), Margin = new Thickness(0, 0, 0, 10) };
            var sp = new StackPanel { Orientation = Orientation.Horizontal };
            sp.Children.Add(new TextBlock { Text = icon, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 22, Foreground = B(color), Width = 42, VerticalAlignment = VerticalAlignment.Center });
            var textPanel = new StackPanel();
            textPanel.Children.Add(new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeights.Bold, Foreground = PrimaryText(), TextWrapping = TextWrapping.Wrap });
            if (!string.IsNullOrWhiteSpace(body)) textPanel.Children.Add(new TextBlock { Text = body, FontSize = 12, Foreground = B("#94a3b8"), TextWrapping = TextWrapping.Wrap });
            sp.Children.Add(textPanel);
            card.Child = sp;
            return card;
        }

        /// <summary>
        /// The handler checks for null, so a button built without an action does nothing when
        /// clicked.
        /// </summary>
        private UIElement ActionButton(string text, string color, Action action)
        {
            var btn = new Button { Content = text, Background = Ba(color, 38), BorderBrush = Ba(color, 112), BorderThickness = new Thickness(1), Foreground = B(color), FontSize = 12, FontWeight = FontWeights.Bold, Height = 38, Padding = new Thickness(16, 0, 16, 0), Template = BtnTemplate(), Cursor = System.Windows.Input.Cursors.Hand, Margin = new Thickness(0, 0, 8, 8) };
            btn.Click += (_, __) => { if (action != null) action(); };
            return btn;
        }

        /// <summary>
        /// Returns one of three colors: score below 70, 70 to 84, or 85 and up. Before the first
        /// load the fixed 88 falls in the top band.
        /// </summary>
        private string ScoreColor() { int s = GetAiHealthScore(); return s < 70 ? "#ef4444" : (s < 85 ? "#f59e0b" : "#22c55e"); }
        /// <summary>
        /// Launch failures are swallowed, so nothing happens if Task Manager cannot start.
        /// </summary>
        private void OpenTaskManager() { try { Process.Start("taskmgr.exe"); } catch { } }
    }
}
