/*
 * Exercises ToolJobs against a copy of the stub HIS folder: scanning and categorizing, the
 * settings and rules files, refusal of a bad folder or output directory, PDF export and printing
 * through the CUPS PDF queue, and the update check against a local HTTP listener; it also calls
 * Core.Decide directly. The printing test counts sheets in a shared output folder and the update
 * test reuses one fixed local port, so parallel runs would overlap, and test parallelization is
 * disabled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PrescriptionToolTests
{
    private static string TempDir()
    {
        // A fresh folder for each call, so tests never see each other's settings, rules or PDFs.
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    // A copy of stubs/his whose older cache file, f_000002, is gzip-compressed.
    private static string CopyHis()
    {
        // The stub folder is four levels above the test output directory.
        string source = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/his"));
        string dir = TempDir();
        foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            string target = dir + file.Substring(source.Length);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }
        string older = Path.Combine(dir, "caches", "Cache", "f_000002");
        // Read fully before File.Create truncates the same file for the compressed copy.
        byte[] text = File.ReadAllBytes(older);
        using (GZipStream gzip = new GZipStream(File.Create(older), CompressionMode.Compress))
        {
            gzip.Write(text, 0, text.Length);
        }
        // Backdated a day, so for ids present in both cache files Scan keeps the other file's
        // copy.
        File.SetLastWriteTime(older, DateTime.Now.AddDays(-1));
        return dir;
    }

    private static string Scan(ToolSettings settings, List<WorkItem> items, List<GridRow> rows, List<string> doctors)
    {
        // The rules come from an empty folder, so Scan always uses RuleSet.CreateDefault after
        // EnsureDefaults.
        return ToolJobs.Scan(settings, ToolJobs.LoadRules(TempDir()), items, rows, doctors);
    }

    [Fact]
    public void ScanKeepsPrintableLinesByCategoryAndSkipsFeeOnly()
    {
        ToolSettings settings = new ToolSettings { AppDir = CopyHis(), Doctor = Core.AllDoctorsText };
        List<WorkItem> items = new List<WorkItem>();
        List<GridRow> rows = new List<GridRow>();
        List<string> doctors = new List<string>();
        string status = Scan(settings, items, rows, doctors);

        // Items follow CreateTime order, so 104 comes before 101, and 101 yields both an
        // outpatient and an anesthesia item.
        Assert.Equal(new[] { "104 门诊药", "101 门诊药", "101 麻醉相关", "103 免疫驱虫相关" }, items.Select(i => i.PrescriptionId + " " + i.Category));
        Assert.Equal("血常规", items[2].RemovedLabItems);
        Assert.Equal("丙泊酚", items[2].AnesthesiaKeyword);
        Assert.Equal("旺财", items[3].Pet);
        GridRow skipped = rows.Single(r => r.PrescriptionId == 102);
        Assert.Equal("无药品/疫苗/驱虫/麻醉，仅费用/耗材/操作类", skipped.Reason);
        Assert.Equal("诊疗费", skipped.Items);
        // Four work-item rows plus one row for the skipped prescription 102.
        Assert.Equal(5, rows.Count);
        Assert.Contains("HIS 列表共 5 条", status);
        Assert.Equal(new[] { "李医生", "赵医生" }, doctors.OrderBy(d => d));

        // NormalizeDoctor drops the surrounding spaces, leaving that doctor's records only: one
        // work item for 103 plus one skipped row.
        settings.Doctor = " 赵医生 ";
        items.Clear();
        rows.Clear();
        Scan(settings, items, rows, doctors);
        Assert.Equal(new[] { 103 }, items.Select(i => i.PrescriptionId));
        Assert.Equal(2, rows.Count);
    }

    [Fact]
    public void SettingsAndRulesAreKeptBesideTheTool()
    {
        string dir = TempDir();
        ToolJobs.SaveSettings(dir, new ToolSettings { OutputDir = "/tmp/处方", ModeIndex = 0 });
        Assert.Equal("/tmp/处方", ToolJobs.LoadSettings(dir).OutputDir);
        Assert.Equal(0, ToolJobs.LoadSettings(dir).ModeIndex);

        // An old-format rules file: the legacy exclusion list is appended to the lab keywords, the
        // legacy medicine list becomes the immunization/deworming keywords and the missing
        // anesthesia list falls back to the defaults.
        File.WriteAllText(Path.Combine(dir, "rules.json"), "{\"ExcludedWholePrescriptionKeywords\":[\"旧剔除\"],\"PrintableMedicineKeywords\":[\"旧驱虫\"],\"LabOrInspectionKeywords\":[\"血常规\"]}");
        RuleSet rules = ToolJobs.LoadRules(dir);
        Assert.Equal(new[] { "血常规", "旧剔除" }, rules.LabOrInspectionKeywords);
        Assert.Equal(new[] { "旧驱虫" }, rules.ImmunizationDewormingKeywords);
        Assert.Equal(RuleSet.CreateDefault().AnesthesiaKeywords, rules.AnesthesiaKeywords);

        // SplitLines trims, drops blank lines and repeats and keeps first-seen order, giving 舒泰
        // then 异氟烷.
        rules.AnesthesiaKeywords = Core.SplitLines("舒泰\r\n\n 异氟烷 \n舒泰");
        ToolJobs.SaveRules(dir, rules);
        // Saving writes only the current keys, so the legacy name is gone from the file.
        Assert.DoesNotContain("PrintableMedicineKeywords", File.ReadAllText(Path.Combine(dir, "rules.json")));
        Assert.Equal(new[] { "舒泰", "异氟烷" }, ToolJobs.LoadRules(dir).AnesthesiaKeywords);
    }

    [Fact]
    public void RefusesIncompleteHisFolderAndEmptyOutputDir()
    {
        ToolSettings settings = new ToolSettings { AppDir = CopyHis() };
        File.Delete(Path.Combine(settings.AppDir, "PrescriptTemplate.frx"));
        Exception error = Assert.Throws<InvalidOperationException>(() => Scan(settings, new List<WorkItem>(), new List<GridRow>(), new List<string>()));
        // The scan fails on the folder check before any cache is read.
        Assert.Equal("诊疗软件路径缺少关键文件：PrescriptTemplate.frx", error.Message);

        settings.OutputDir = " ";
        // A whitespace-only OutputDir is rejected as well, before anything is exported.
        Assert.Throws<InvalidOperationException>(() => ToolJobs.MakePdfs(settings, new List<WorkItem>()));
    }

    [Fact]
    public void MakesPdfsWithFastReportAndPrintsAnesthesiaApart()
    {
        // With PrintSecondCopy on, each PDF appears twice in its print list.
        ToolSettings settings = new ToolSettings { AppDir = CopyHis(), OutputDir = TempDir(), PrintSecondCopy = true };
        List<WorkItem> items = new List<WorkItem>();
        Scan(settings, items, new List<GridRow>(), new List<string>());
        int before = PrescriptionPdfPrintTests.WaitForPrintedSheets();
        string result = ToolJobs.MakePdfs(settings, items);

        // Three main items give six pages and three two-up sheets; the single anesthesia item
        // gives two pages and one sheet through a separate call. These expectations rest on the
        // settings' default mode, layout and split options.
        Assert.Contains("Printed 3 sheet(s) as separate jobs (start=1, total=3), layout=a4-2up, printer=PDF", result);
        Assert.Contains("Printed 1 sheet(s) as separate jobs (start=1, total=1), layout=a4-2up, printer=PDF", result);
        Assert.Equal(2, Regex.Matches(result, "打印程序退出码：0").Count);
        Assert.Equal(6, File.ReadAllLines(Path.Combine(settings.OutputDir, "print_list.txt")).Length);
        // Four sheets in all arrive in the CUPS output folder.
        Assert.Equal(before + 4, PrescriptionPdfPrintTests.WaitForPrintedSheets());

        StringBuilder text = new StringBuilder();
        // Recovers the text the report drew: each hex string in the PDF is read four digits at a
        // time, each group as one UTF-16 character.
        foreach (Match hex in Regex.Matches(File.ReadAllText(Path.Combine(settings.OutputDir, "101_门诊药.pdf")), "<([0-9A-F]+)>"))
        {
            for (int i = 0; i < hex.Groups[1].Length; i += 4)
            {
                text.Append((char)Convert.ToInt32(hex.Groups[1].Value.Substring(i, 4), 16));
            }
        }
        // The template prints the PrescriptionJson parameter, which holds only 101's outpatient
        // detail lines, so the removed lab item 血常规 is absent.
        Assert.Contains("PrescriptionJson：{\"id\":101,", text.ToString());
        Assert.Contains("\"prescription_details\":[{\"id\":1001,\"drug_name\":\"阿莫西林克拉维酸钾片\"", text.ToString());
        Assert.DoesNotContain("血常规", text.ToString());
        // The DrugNameType parameter is printed last.
        Assert.EndsWith("DrugNameType：1", text.ToString());
    }

    private static UpdateManifest ServeManifest(string json)
    {
        // Serves exactly one request on a fixed local port, then closes the listener in finally so
        // the next call can bind the same port.
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:18765/");
        listener.Start();
        Task.Run(delegate
        {
            HttpListenerContext context = listener.GetContext();
            byte[] body = Encoding.UTF8.GetBytes(json);
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        });
        try
        {
            return ToolJobs.FindUpdate(new ToolSettings { UpdateManifestUrl = "http://127.0.0.1:18765/version.json" });
        }
        finally
        {
            listener.Close();
        }
    }

    [Fact]
    public void UpdateOffersOnlyANewerVersion()
    {
        // A version with a leading "v" still counts as newer than the tool's own.
        UpdateManifest manifest = ServeManifest("{\"Version\":\"v9.1\",\"PageUrl\":\"https://gitee.com/x\",\"ReleaseNotes\":\"修复打印\"}");
        Assert.Equal("修复打印", manifest.ReleaseNotes);
        // A version that is not newer gives null.
        Assert.Null(ServeManifest("{\"Version\":\"1.0.0.0\"}"));
        // With no listener running, the download throws.
        Assert.Throws<WebException>(() => ToolJobs.FindUpdate(new ToolSettings { UpdateManifestUrl = "http://127.0.0.1:18765/version.json" }));
        // OpenUrl refuses a plain http link and a host that only begins with the expected domain.
        Assert.False(Core.OpenUrl("http://gitee.com/x"));
        Assert.False(Core.OpenUrl("https://gitee.com.evil.example/x"));
    }

    [Fact]
    public void DecideKeepsMedicineAndDropsLabAndFees()
    {
        PrescriptionRecord record = new PrescriptionRecord { Id = 1 };
        string[] names = { "消炎片", "留置针", "注射液", "血常规", "异氟烷", "大宠爱", "注射费" };
        // Parallel arrays: detail i gets the name, product type and drug type at index i, and its
        // index as id.
        int[] productTypes = { 1001, 1002, 0, 1001, 1003, 1003, 1003 };
        int[] drugTypes = { 0, 1046, 1049, 0, 0, 0, 0 };
        for (int i = 0; i < names.Length; i++)
        {
            record.Details.Add(new PrescriptionDetail { Id = i.ToString(), Name = names[i], ProductType = productTypes[i], DrugType = drugTypes[i] });
        }
        RuleSet rules = RuleSet.CreateDefault();
        Decision decision = Core.Decide(record, rules);

        Assert.True(decision.Print);
        // Of the seven details, 留置针, 注射费 and the lab item 血常规 are dropped, and the lab item is
        // reported separately in LabNames.
        Assert.Equal(new[] { "消炎片", "注射液", "异氟烷", "大宠爱" }, decision.Names);
        Assert.Equal(new[] { "血常规" }, decision.LabNames);
        // Work items group detail ids by category: 0 and 2 as outpatient medicine, 4 as
        // anesthesia-related and 5 as immunization/deworming.
        Assert.Equal(new[] { "门诊药:0,2", "麻醉相关:4", "免疫驱虫相关:5" }, Core.CreateWorkItems(record, decision, rules).Select(w => w.Category + ":" + w.DetailIds));
    }
}
