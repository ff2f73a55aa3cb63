/*
 * Builds a window shell that subclasses complete through abstract members. BuildUi lays out a
 * sidebar with the brand, navigation buttons from GetNavDefs and an insights panel, places a
 * content border beside it, and then shows the Dashboard view. Each NavigateTo call swaps the
 * content for BuildView's element, restyles the nav buttons to mark the selected one, and rebuilds
 * the insights panel from GetAiInsights. Commands from GuardianClient are marshalled to the UI
 * thread and dispatched by name through _actions, which RegisterActions fills when InitActions
 * runs. Static helpers pick English or Thai text by UI culture and turn hex strings into brushes
 * and a rounded button template.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace AtlasPlatform
{
    /// <summary>
    /// The window shell of an ATLAS app: a dark sidebar with the brand, the navigation and the
    /// AI insights panel beside a content area that shows the current view.
    /// </summary>
    public abstract class AtlasApp : Window
    {
        /// <summary>
        /// Maps a Guardian command name to the action it runs. The default comparer is
        /// case-sensitive, so names must match exactly as Guardian sends them.
        /// </summary>
        protected Dictionary<string, Action> _actions = new Dictionary<string, Action>();
        /// <summary>
        /// Holds the id last passed to NavigateTo. It is assigned before BuildView runs, so the
        /// view builder already sees the new id.
        /// </summary>
        protected string _currentView;
        /// <summary>
        /// Not connected until ConnectToGuardian runs. Until a connection succeeds, sends write
        /// nothing.
        /// </summary>
        private readonly GuardianClient _guardian = new GuardianClient("atlas-guardian");
        /// <summary>
        /// Keyed by view id and filled by BuildUi. A later nav row with the same id replaces the
        /// earlier entry, so only the last such button gets the selection styling.
        /// </summary>
        private readonly Dictionary<string, Button> _navButtons = new Dictionary<string, Button>();
        private readonly Border _content = new Border();
        /// <summary>
        /// Cleared and refilled on every navigation.
        /// </summary>
        private readonly StackPanel _insightsPanel = new StackPanel { Margin = new Thickness(16, 8, 16, 18) };

        protected abstract string AppName { get; }
        protected abstract string AppId { get; }
        protected abstract string AppVer { get; }
        protected abstract bool ShowLicenseUi();
        protected abstract FrameworkElement BuildBrandIcon();
        /// <summary>
        /// Each row is one of two kinds. A heading row has a first field starting with "|" and
        /// English and Thai text in fields 2 and 3. A nav item has a view id, an icon glyph, an
        /// English label and a Thai label.
        /// </summary>
        protected abstract string[][] GetNavDefs();
        /// <summary>
        /// Called on every navigation, so it must return an element that is not already parented
        /// elsewhere.
        /// </summary>
        protected abstract UIElement BuildView(string viewId);
        protected abstract int GetAiHealthScore();
        /// <summary>
        /// Each row is a glyph, a label, a value and a hex colour for the glyph. The colour goes
        /// through ColorConverter, so it must be a parseable colour string.
        /// </summary>
        protected abstract string[][] GetAiInsights();
        protected abstract void RegisterActions();

        /// <summary>
        /// Call once. It ends with NavigateTo("Dashboard"), so BuildView and GetAiInsights must
        /// already work when this runs.
        /// </summary>
        protected void BuildUi()
        {
            Background = B("#0b1120");
            var root = new DockPanel();
            var sidebar = new DockPanel { Width = 240 };
            var side = new Border { Background = B("#111827"), BorderBrush = B("#263244"), BorderThickness = new Thickness(0, 0, 1, 0), Child = sidebar };
            DockPanel.SetDock(side, Dock.Left);
            root.Children.Add(side);

            var brand = new StackPanel { Margin = new Thickness(18, 22, 18, 18) };
            var icon = BuildBrandIcon();
            icon.HorizontalAlignment = HorizontalAlignment.Left;
            brand.Children.Add(icon);
            brand.Children.Add(new TextBlock { Text = AppName, FontSize = 16, FontWeight = FontWeights.Black, Foreground = PrimaryText(), Margin = new Thickness(0, 12, 0, 2) });
            brand.Children.Add(new TextBlock { Text = "v" + AppVer, FontSize = 11, Foreground = B("#64748b") });
            DockPanel.SetDock(brand, Dock.Top);
            sidebar.Children.Add(brand);
            // The insights panel is docked bottom before the nav scroller is added. A DockPanel's
            // last child fills the space left over, so the scroller takes the height between the
            // brand and the insights.
            DockPanel.SetDock(_insightsPanel, Dock.Bottom);
            sidebar.Children.Add(_insightsPanel);

            var nav = new StackPanel { Margin = new Thickness(10, 0, 10, 0) };
            foreach (var row in GetNavDefs())
            {
                // Heading rows only add a text label and get no button.
                if (row[0].StartsWith("|"))
                {
                    nav.Children.Add(new TextBlock { Text = T(row[2], row[3]), FontSize = 10, FontWeight = FontWeights.Bold, Foreground = B("#64748b"), Margin = new Thickness(8, 14, 0, 6) });
                    continue;
                }
                string id = row[0];
                var label = new StackPanel { Orientation = Orientation.Horizontal };
                label.Children.Add(new TextBlock { Text = row[1], FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 15, Width = 30, VerticalAlignment = VerticalAlignment.Center });
                label.Children.Add(new TextBlock { Text = T(row[2], row[3]), FontSize = 13, VerticalAlignment = VerticalAlignment.Center });
                var btn = new Button { Content = label, Height = 38, Padding = new Thickness(12, 0, 12, 0), Margin = new Thickness(0, 0, 0, 4), BorderThickness = new Thickness(1), Template = BtnTemplate(), Cursor = System.Windows.Input.Cursors.Hand };
                // Uses the per-row local id, so each button navigates to its own view.
                btn.Click += (_, __) => NavigateTo(id);
                _navButtons[id] = btn;
                nav.Children.Add(btn);
            }
            sidebar.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = nav });

            // Added after the sidebar so it becomes the last child and fills the area to the
            // right.
            root.Children.Add(_content);
            Content = root;
            // If "Dashboard" is not a nav id, the view is still built but no button is
            // highlighted.
            NavigateTo("Dashboard");
        }

        /// <summary>
        /// Commands that arrive before this runs find no entry in _actions and are ignored.
        /// </summary>
        protected void InitActions()
        {
            RegisterActions();
        }

        protected void NavigateTo(string viewId)
        {
            _currentView = viewId;
            _content.Child = BuildView(viewId);
            foreach (var pair in _navButtons)
            {
                bool selected = pair.Key == viewId;
                // Selection uses the accent colour with alpha 38 of 255 (about 15%) for the fill
                // and alpha 112 (about 44%) for the border. Unselected buttons are transparent.
                pair.Value.Background = selected ? Ba("#38bdf8", 38) : Brushes.Transparent;
                pair.Value.BorderBrush = selected ? Ba("#38bdf8", 112) : Brushes.Transparent;
                pair.Value.Foreground = selected ? PrimaryText() : B("#94a3b8");
            }
            // Insight values are read only here, so they reflect GetAiInsights at the moment of
            // the last navigation.
            _insightsPanel.Children.Clear();
            _insightsPanel.Children.Add(new TextBlock { Text = "AI INSIGHTS", FontSize = 10, FontWeight = FontWeights.Bold, Foreground = B("#64748b"), Margin = new Thickness(0, 0, 0, 8) });
            foreach (var row in GetAiInsights())
            {
                var line = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
                line.Children.Add(new TextBlock { Text = row[0], FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 13, Foreground = B(row[3]), Width = 24 });
                var value = new TextBlock { Text = row[2], FontSize = 12, FontWeight = FontWeights.Bold, Foreground = PrimaryText() };
                // The glyph docks left by default and the value docks right. The label, added
                // last, fills the middle.
                DockPanel.SetDock(value, Dock.Right);
                line.Children.Add(value);
                line.Children.Add(new TextBlock { Text = row[1], FontSize = 12, Foreground = B("#94a3b8") });
                _insightsPanel.Children.Add(line);
            }
        }

        /// <summary>
        /// A command from Guardian runs the action registered under its name; any other is ignored.
        /// </summary>
        protected virtual void OnGuardianCommand(string cmd)
        {
            Action action;
            if (_actions.TryGetValue(cmd, out action)) action();
        }

        /// <summary>
        /// Connects to Guardian when it runs; its commands reach OnGuardianCommand on the UI thread.
        /// </summary>
        protected void ConnectToGuardian()
        {
            // Connect blocks the calling thread for up to two seconds, and its result is
            // discarded. BeginInvoke queues the command without making the pipe's reader thread
            // wait for the UI.
            _guardian.Connect(AppId, AppVer, cmd => Dispatcher.BeginInvoke(new Action(() => OnGuardianCommand(cmd))));
        }

        protected void SendHealthToGuardian(string[] pairs)
        {
            // Pairs go out after a "health" field, joined by tabs. Tabs and line breaks inside
            // values become spaces.
            _guardian.Send(pairs);
        }

        /// <summary>
        /// Runs on a worker thread: tells the user on the UI thread when the update server has a
        /// newer version.
        /// </summary>
        protected void CheckUpdateAsync()
        {
            // A missing UpdateUrl key yields null from AppSettings, and FindNewerVersion then
            // returns null without making a request.
            string newer = UpdateCheck.FindNewerVersion(ConfigurationManager.AppSettings["UpdateUrl"], AppId, AppVer);
            if (newer != null)
                Dispatcher.BeginInvoke(new Action(() => MessageBox.Show(this, T("Version " + newer + " is available.", "มีเวอร์ชัน " + newer + " ให้ดาวน์โหลดแล้ว"), AppName, MessageBoxButton.OK, MessageBoxImage.Information)));
        }

        protected static string T(string en, string th)
        {
            // Matches on the two-letter language only, so th-TH and any other Thai culture get
            // Thai text.
            return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "th" ? th : en;
        }

        protected static SolidColorBrush B(string hex)
        {
            // Creates a new brush on each call from a string such as "#0b1120".
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        }

        protected static SolidColorBrush Ba(string hex, byte alpha)
        {
            var c = (Color)ColorConverter.ConvertFromString(hex);
            // Overrides any alpha given in the hex string. For example, Ba("#38bdf8", 38) gives
            // #2638bdf8, since 38 is 0x26.
            c.A = alpha;
            return new SolidColorBrush(c);
        }

        protected static SolidColorBrush PrimaryText()
        {
            return B("#f8fafc");
        }

        protected static ControlTemplate BtnTemplate()
        {
            // Template-binds Background, BorderBrush, BorderThickness and Padding into a rounded
            // Border so the brushes NavigateTo sets show through. The template has no triggers, so
            // only those brushes change a button's look.
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
            var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(presenter);
            return new ControlTemplate(typeof(Button)) { VisualTree = border };
        }
    }
}
