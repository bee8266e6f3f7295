/*
 * Builds the tool's single window in code: a settings bar bound two-way to a ToolSettings object,
 * a grid of scan results and a rule editor, with each button handing its work to ToolJobs. Scan
 * fills workItems and the grid. Generate/Print then works from whatever the last scan left in
 * workItems, so a scan must come first, and rule or doctor changes only count after rescanning.
 * Settings are written to baseDir before Scan and Print and again when the window closes, while
 * rules are written only by the save button. Every handler runs synchronously on the UI thread
 * through Run, which turns any exception into a message box.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

internal sealed class MainWindow : Window
{
    /// <summary>
    /// Folder holding settings.json and rules.json; ToolJobs reads and writes both here.
    /// </summary>
    private readonly string baseDir = AppDomain.CurrentDomain.BaseDirectory;
    private readonly ToolSettings settings;
    private readonly RuleSet rules;
    /// <summary>
    /// Replaced as a whole by each successful scan and read by PrintClick; before the first scan
    /// MakePdfs gets this empty list.
    /// </summary>
    private List<WorkItem> workItems = new List<WorkItem>();
    /// <summary>
    /// Editable so a name can be typed; its first entry is Core.AllDoctorsText, and scans only ever
    /// append names.
    /// </summary>
    private readonly ComboBox doctorBox = new ComboBox { IsEditable = true, Width = 160 };
    private readonly DataGrid grid = new DataGrid { IsReadOnly = true };
    private readonly TextBlock status = new TextBlock { Margin = new Thickness(6) };
    private readonly TextBox labBox = RuleBox();
    private readonly TextBox anesthesiaBox = RuleBox();
    private readonly TextBox immunizationBox = RuleBox();

    public MainWindow()
    {
        Title = "处方打印工具";
        Width = 1200;
        Height = 760;
        settings = ToolJobs.LoadSettings(baseDir);
        rules = ToolJobs.LoadRules(baseDir);
        // Every Bind path below resolves against this object, so edits land in settings as they
        // are made.
        DataContext = settings;

        WrapPanel top = new WrapPanel { Margin = new Thickness(4) };
        Add(top, "诊疗软件路径", Bind(new TextBox { Width = 360 }, TextBox.TextProperty, "AppDir"));
        doctorBox.Items.Add(Core.AllDoctorsText);
        Add(top, "医生", Bind(doctorBox, ComboBox.TextProperty, "Doctor"));
        Add(top, "PDF 输出目录", Bind(new TextBox { Width = 300 }, TextBox.TextProperty, "OutputDir"));
        // SelectedIndex 0 is PDF only and 1 is PDF plus printing; MakePdfs prints only when
        // ModeIndex is 1.
        Add(top, "模式", Bind(new ComboBox { ItemsSource = new[] { "仅生成 PDF", "生成 PDF 并打印" } }, Selector.SelectedIndexProperty, "ModeIndex"));
        // Index 0 becomes the "a5" layout argument for the print program, and any other index
        // becomes "a4-2up".
        Add(top, "版式", Bind(new ComboBox { ItemsSource = new[] { "A5", "A4 两联" } }, Selector.SelectedIndexProperty, "PrintLayoutIndex"));
        Add(top, "", Bind(new CheckBox { Content = "麻醉处方单独打印" }, ToggleButton.IsCheckedProperty, "SplitAnesthesia"));
        Add(top, "", Bind(new CheckBox { Content = "打印第二联" }, ToggleButton.IsCheckedProperty, "PrintSecondCopy"));
        Add(top, "", MakeButton("扫描", ScanClick));
        Add(top, "", MakeButton("生成/打印", PrintClick));
        Add(top, "", MakeButton("检查更新", UpdateClick));

        // Each keyword list is shown one per line; SaveRulesClick splits the text back with
        // Core.SplitLines.
        labBox.Text = Core.JoinLines(rules.LabOrInspectionKeywords);
        anesthesiaBox.Text = Core.JoinLines(rules.AnesthesiaKeywords);
        immunizationBox.Text = Core.JoinLines(rules.ImmunizationDewormingKeywords);
        UniformGrid ruleBoxes = new UniformGrid { Columns = 3 };
        ruleBoxes.Children.Add(Titled("化验/检查关键词（剔除）", labBox));
        ruleBoxes.Children.Add(Titled("麻醉关键词", anesthesiaBox));
        ruleBoxes.Children.Add(Titled("免疫/驱虫关键词", immunizationBox));
        DockPanel rulePage = new DockPanel();
        Button saveRules = MakeButton("保存规则", SaveRulesClick);
        saveRules.HorizontalAlignment = HorizontalAlignment.Left;
        DockPanel.SetDock(saveRules, Dock.Top);
        rulePage.Children.Add(saveRules);
        // Added last, so the DockPanel stretches the three boxes over the space under the save
        // button.
        rulePage.Children.Add(ruleBoxes);

        TabControl tabs = new TabControl();
        tabs.Items.Add(new TabItem { Header = "处方", Content = grid });
        tabs.Items.Add(new TabItem { Header = "规则", Content = rulePage });
        DockPanel root = new DockPanel();
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(status, Dock.Bottom);
        root.Children.Add(top);
        root.Children.Add(status);
        // The tabs are added after the docked bar and status line, so they fill the remaining
        // middle.
        root.Children.Add(tabs);
        Content = root;
        // Saving on close keeps values that were typed without pressing Scan or Print.
        Closed += delegate { ToolJobs.SaveSettings(baseDir, settings); };
    }

    private void ScanClick(object sender, RoutedEventArgs e)
    {
        Run("扫描", delegate
        {
            // Persisted first, so the typed settings are kept even if the scan throws.
            ToolJobs.SaveSettings(baseDir, settings);
            List<WorkItem> items = new List<WorkItem>();
            List<GridRow> rows = new List<GridRow>();
            List<string> doctors = new List<string>();
            // Fresh lists are filled and only assigned to the fields after Scan returns, so a
            // failed scan leaves the previous grid and work items in place.
            status.Text = ToolJobs.Scan(settings, rules, items, rows, doctors);
            workItems = items;
            grid.ItemsSource = rows;
            // Doctors seen in earlier scans stay listed; only new names are added.
            foreach (string doctor in doctors)
            {
                if (!doctorBox.Items.Contains(doctor))
                {
                    doctorBox.Items.Add(doctor);
                }
            }
        });
    }

    private void PrintClick(object sender, RoutedEventArgs e)
    {
        Run("生成/打印", delegate
        {
            ToolJobs.SaveSettings(baseDir, settings);
            // Uses workItems from the last successful scan; the returned summary, including any
            // print program output, is shown as is.
            MessageBox.Show(this, ToolJobs.MakePdfs(settings, workItems), Title);
        });
    }

    private void SaveRulesClick(object sender, RoutedEventArgs e)
    {
        Run("保存规则", delegate
        {
            // The in-memory RuleSet is changed in place, so the next Scan in this session uses it
            // even if writing rules.json then fails.
            rules.LabOrInspectionKeywords = Core.SplitLines(labBox.Text);
            rules.AnesthesiaKeywords = Core.SplitLines(anesthesiaBox.Text);
            rules.ImmunizationDewormingKeywords = Core.SplitLines(immunizationBox.Text);
            ToolJobs.SaveRules(baseDir, rules);
            MessageBox.Show(this, "规则已保存，下次扫描生效。", Title);
        });
    }

    private void UpdateClick(object sender, RoutedEventArgs e)
    {
        Run("检查更新", delegate
        {
            UpdateManifest manifest = ToolJobs.FindUpdate(settings);
            if (manifest == null)
            {
                MessageBox.Show(this, "已是最新版本", Title);
                return;
            }
            // Prefers the release page and falls back to the direct download link when PageUrl is
            // blank.
            string url = string.IsNullOrWhiteSpace(manifest.PageUrl) ? manifest.DownloadUrl : manifest.PageUrl;
            // OpenUrl runs only after a Yes, because && stops at a No; a false return means it
            // declined to open the link.
            if (MessageBox.Show(this, "发现新版本 " + manifest.Version + Environment.NewLine + manifest.ReleaseNotes + Environment.NewLine + Environment.NewLine + "是否打开下载页面？", Title, MessageBoxButton.YesNo) == MessageBoxResult.Yes
                && !Core.OpenUrl(url))
            {
                MessageBox.Show(this, "下载链接无效或不受信任，已拒绝打开：" + url, Title);
            }
        });
    }

    /// <summary>
    /// Exceptions from ToolJobs, such as an invalid HIS folder, an empty output directory or a
    /// failed manifest download, become a message prefixed with the action name instead of ending
    /// the app.
    /// </summary>
    private void Run(string what, Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, what + "失败：" + ex.Message, Title);
        }
    }

    private static T Bind<T>(T element, DependencyProperty property, string path) where T : FrameworkElement
    {
        // TwoWay with PropertyChanged pushes each keystroke or selection straight into settings
        // instead of waiting for focus to leave. The element is returned so it can be passed
        // inline to Add.
        element.SetBinding(property, new Binding(path) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        return element;
    }

    private static void Add(Panel panel, string label, FrameworkElement control)
    {
        // An empty label adds the control alone, as the check boxes and buttons do.
        if (label.Length > 0)
        {
            panel.Children.Add(new Label { Content = label, VerticalAlignment = VerticalAlignment.Center });
        }
        // Overwrites any margin the control already had, including the one MakeButton sets.
        control.Margin = new Thickness(2, 4, 8, 4);
        control.VerticalAlignment = VerticalAlignment.Center;
        panel.Children.Add(control);
    }

    private static Button MakeButton(string text, RoutedEventHandler click)
    {
        Button button = new Button { Content = text, Padding = new Thickness(12, 3, 12, 3), Margin = new Thickness(4) };
        button.Click += click;
        return button;
    }

    private static TextBox RuleBox()
    {
        return new TextBox { AcceptsReturn = true, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    private static DockPanel Titled(string title, TextBox box)
    {
        DockPanel panel = new DockPanel { Margin = new Thickness(4) };
        Label label = new Label { Content = title };
        DockPanel.SetDock(label, Dock.Top);
        panel.Children.Add(label);
        // The box is the last child, so it fills the panel below its title.
        panel.Children.Add(box);
        return panel;
    }
}
