/*
 * Loads and saves the tool's JSON settings and rules, turns the HIS prescription caches into
 * printable work items, renders each item to PDF with FastReport and can hand the PDFs to a
 * separate print program. Scan reads CacheReader records, keeps the newest copy of each
 * prescription and asks Core which lines to print. MakePdfs later rereads each item's cache file,
 * cuts the prescription down to that item's detail lines and passes it to the report template in
 * AppDir. FastReport assemblies are loaded from AppDir through an assembly-resolve hook, which
 * only finds them once MakePdfs has set fastReportDir.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Web.Script.Serialization;

// The work behind MainWindow's buttons, free of WPF types.
internal static class ToolJobs
{
    /// <summary>
    /// Set by MakePdfs to the HIS folder; while it is null the resolver declines every request.
    /// </summary>
    private static string fastReportDir;

    static ToolJobs()
    {
        // Runs whenever the runtime fails to find an assembly and looks for name.dll in
        // fastReportDir; the "" fallback keeps Path.Combine from receiving null before the null
        // check is reached.
        AppDomain.CurrentDomain.AssemblyResolve += delegate(object sender, ResolveEventArgs args)
        {
            string path = Path.Combine(fastReportDir ?? "", new AssemblyName(args.Name).Name + ".dll");
            return fastReportDir != null && File.Exists(path) ? Assembly.LoadFrom(path) : null;
        };
    }

    public static JavaScriptSerializer NewSerializer()
    {
        // Raises the serializer's default length limit so large cache files and settings are read
        // without a length error.
        return new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    }

    public static ToolSettings LoadSettings(string dir)
    {
        string path = Path.Combine(dir, "settings.json");
        ToolSettings settings = File.Exists(path) ? NewSerializer().Deserialize<ToolSettings>(File.ReadAllText(path, Encoding.UTF8)) : new ToolSettings();
        string error;
        // The error text is not used here; an invalid folder is replaced by Core.FindAppDir's
        // result, or kept when that returns null, so Scan reports it later.
        if (!Core.ValidateAppDir(settings.AppDir, out error))
        {
            settings.AppDir = Core.FindAppDir() ?? settings.AppDir;
        }
        return settings;
    }

    public static void SaveSettings(string dir, ToolSettings settings)
    {
        File.WriteAllText(Path.Combine(dir, "settings.json"), NewSerializer().Serialize(settings), Encoding.UTF8);
    }

    public static RuleSet LoadRules(string dir)
    {
        string path = Path.Combine(dir, "rules.json");
        RuleSet rules = File.Exists(path) ? NewSerializer().Deserialize<RuleSet>(File.ReadAllText(path, Encoding.UTF8)) : RuleSet.CreateDefault();
        // Runs on both a loaded and a default rule set, so missing lists are filled in either
        // case.
        rules.EnsureDefaults();
        return rules;
    }

    public static void SaveRules(string dir, RuleSet rules)
    {
        // Writes ToPersisted's shape rather than the RuleSet itself.
        File.WriteAllText(Path.Combine(dir, "rules.json"), NewSerializer().Serialize(rules.ToPersisted()), Encoding.UTF8);
    }

    // Fills items, rows and doctors from the HIS caches; returns the status line.
    public static string Scan(ToolSettings settings, RuleSet rules, List<WorkItem> items, List<GridRow> rows, List<string> doctors)
    {
        string error;
        if (!Core.ValidateAppDir(settings.AppDir, out error))
        {
            // The validation message becomes the exception text, which MainWindow shows after
            // "扫描失败：".
            throw new InvalidOperationException(error);
        }
        // A prescription found in several cache files keeps only the copy whose file was written
        // last; if id 101 sits in two files and one was last written yesterday, the other file's
        // copy wins.
        List<PrescriptionRecord> records = CacheReader.Read(settings.AppDir, NewSerializer())
            .GroupBy(r => r.Id)
            .Select(g => g.OrderByDescending(r => r.CacheLastWriteTime).First())
            .ToList();
        // Collected before the doctor filter, so the dropdown still offers every doctor while one
        // is selected.
        doctors.AddRange(records.Select(r => r.PhysicianName).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct());
        string doctor = Core.NormalizeDoctor(settings.Doctor);
        int skipped = 0;
        // An empty normalized doctor means no filter; records are handled oldest CreateTime first,
        // which sets the order of rows and items.
        foreach (PrescriptionRecord record in records.Where(r => doctor == "" || r.PhysicianName == doctor).OrderBy(r => r.CreateTime))
        {
            Decision decision = Core.Decide(record, rules);
            if (!decision.Print)
            {
                skipped++;
                // A skipped prescription still gets a grid row, with category "跳过" and the reason
                // and names from Decide, but no work item.
                rows.Add(new GridRow { Time = record.CreateTime.ToString("yyyy-MM-dd HH:mm:ss"), Pet = record.PetName, PrescriptionId = record.Id, Category = "跳过", Reason = decision.Reason, Items = string.Join(" | ", decision.Names.ToArray()), RemovedLabItems = string.Join(" | ", decision.LabNames.ToArray()) });
                continue;
            }
            // One record can produce several work items, one per category, each with its own grid
            // row.
            foreach (WorkItem item in Core.CreateWorkItems(record, decision, rules))
            {
                items.Add(item);
                rows.Add(new GridRow { Time = item.Time, Pet = item.Pet, PrescriptionId = item.PrescriptionId, Category = item.Category, Reason = item.Reason, Items = item.Items, RemovedLabItems = item.RemovedLabItems });
            }
        }
        // The HIS total is the largest CacheTotal among the records; DefaultIfEmpty makes it 0
        // when no records were read, where Max would otherwise throw.
        return "待生成 " + items.Count + " 份，跳过 " + skipped + " 张；HIS 列表共 " + records.Select(r => r.CacheTotal).DefaultIfEmpty(0).Max() + " 条";
    }

    // Makes a PDF per work item in OutputDir and, in mode 1, prints them; returns what to show.
    public static string MakePdfs(ToolSettings settings, List<WorkItem> items)
    {
        if (string.IsNullOrWhiteSpace(settings.OutputDir))
        {
            throw new InvalidOperationException("请先填写 PDF 输出目录。");
        }
        // Set before the first ExportPdf call so the resolver can find FastReport in the HIS
        // folder.
        fastReportDir = settings.AppDir;
        Directory.CreateDirectory(settings.OutputDir);
        List<string> main = new List<string>();
        List<string> anesthesia = new List<string>();
        foreach (WorkItem item in items)
        {
            // Named by prescription id and category, so each category gets its own file and a
            // rerun overwrites earlier output.
            string pdf = Path.Combine(settings.OutputDir, item.PrescriptionId + "_" + item.Category + ".pdf");
            ExportPdf(Path.Combine(settings.AppDir, "PrescriptTemplate.frx"), PrescriptionJson(item), item.DrugNameType, pdf);
            // Anesthesia items go to their own print list only when SplitAnesthesia is on;
            // otherwise everything shares one list.
            List<string> list = settings.SplitAnesthesia && item.Category == "麻醉相关" ? anesthesia : main;
            list.Add(pdf);
            if (settings.PrintSecondCopy)
            {
                // A path listed twice prints that PDF twice; three main items give six lines,
                // which at a4-2up's two pages per sheet come to three sheets.
                list.Add(pdf);
            }
        }
        string result = "已生成 " + items.Count + " 个 PDF：" + settings.OutputDir;
        if (settings.ModeIndex == 1)
        {
            // Each list gets its own print program call; an empty list adds nothing.
            result += Print(settings, main, "print_list.txt") + Print(settings, anesthesia, "print_list_麻醉.txt");
        }
        return result;
    }

    /// <summary>
    /// NoInlining keeps the FastReport types out of MakePdfs, so they are only resolved when
    /// ExportPdf itself is compiled, after fastReportDir has been set.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void ExportPdf(string template, string json, string drugNameType, string pdf)
    {
        using (FastReport.Report report = new FastReport.Report())
        {
            report.Load(template);
            // The template gets the trimmed prescription JSON and the item's DrugNameType as
            // report parameters.
            report.SetParameterValue("PrescriptionJson", json);
            report.SetParameterValue("DrugNameType", drugNameType);
            report.Prepare();
            report.Export(new FastReport.Export.Pdf.PDFExport(), pdf);
        }
    }

    // The prescription's own row from its cache file, its details cut to the work item's.
    public static string PrescriptionJson(WorkItem item)
    {
        JavaScriptSerializer serializer = NewSerializer();
        // The cache file is read again instead of reusing the scan's records, so the template
        // receives the raw row with the file's own field names.
        Dictionary<string, object> row = FindRow(serializer.DeserializeObject(CacheReader.ReadCacheText(item.CacheFile)), item.PrescriptionId.ToString(CultureInfo.InvariantCulture));
        // DetailIds is comma separated and ids are compared as invariant-culture strings, so "0,2"
        // keeps the details with ids 0 and 2 and drops the rest.
        string[] ids = item.DetailIds.Split(',');
        row["prescription_details"] = ((IEnumerable)row["prescription_details"]).Cast<Dictionary<string, object>>()
            .Where(d => ids.Contains(Convert.ToString(d["id"], CultureInfo.InvariantCulture))).ToList();
        return serializer.Serialize(row);
    }

    /// <summary>
    /// Depth-first search of the parsed JSON for the first object that has prescription_details and
    /// whose id, as a string, equals id; returns null when none matches.
    /// </summary>
    private static Dictionary<string, object> FindRow(object node, string id)
    {
        Dictionary<string, object> row = node as Dictionary<string, object>;
        if (row != null && row.ContainsKey("prescription_details") && Convert.ToString(row["id"], CultureInfo.InvariantCulture) == id)
        {
            return row;
        }
        // Objects are searched through their values and arrays through their elements.
        IEnumerable children = row != null ? row.Values : node as IEnumerable;
        // A string is enumerable but holds no rows, so it ends the search on that branch.
        if (children == null || node is string)
        {
            return null;
        }
        foreach (object child in children)
        {
            Dictionary<string, object> found = FindRow(child, id);
            if (found != null)
            {
                return found;
            }
        }
        return null;
    }

    private static string Print(ToolSettings settings, List<string> pdfs, string listName)
    {
        // An empty list writes no list file and starts no process.
        if (pdfs.Count == 0)
        {
            return "";
        }
        string list = Path.Combine(settings.OutputDir, listName);
        File.WriteAllLines(list, pdfs.ToArray(), Encoding.UTF8);
        ProcessStartInfo info = new ProcessStartInfo(
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PrescriptionPdfPrint.exe"),
            Core.Quote(settings.PrintLayoutIndex == 0 ? "a5" : "a4-2up") + " " + Core.Quote(new PrinterSettings().PrinterName) + " " + Core.Quote(list));
        info.UseShellExecute = false;
        info.CreateNoWindow = true;
        info.RedirectStandardOutput = true;
        info.RedirectStandardError = true;
        info.StandardOutputEncoding = Encoding.UTF8;
        using (Process process = Process.Start(info))
        {
            // Both streams are captured for the message shown to the user, with stderr after
            // stdout.
            string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            process.WaitForExit();
            // The exit code is reported, not checked; the tests expect 0 on success, 1 for an
            // unknown layout and 2 for a usage error.
            return Environment.NewLine + output.Trim() + Environment.NewLine + "打印程序退出码：" + process.ExitCode;
        }
    }

    // The manifest when it names a newer version than this tool's, else null.
    public static UpdateManifest FindUpdate(ToolSettings settings)
    {
        using (WebClient client = new WebClient { Encoding = Encoding.UTF8 })
        {
            // A failed download or unreadable JSON throws from here, which MainWindow shows as a
            // failed update check.
            UpdateManifest manifest = NewSerializer().Deserialize<UpdateManifest>(client.DownloadString(settings.UpdateManifestUrl));
            // Compared with this assembly's version; a manifest version that is equal or older
            // gives null.
            return Core.CompareVersions(manifest.Version, typeof(ToolJobs).Assembly.GetName().Version.ToString()) > 0 ? manifest : null;
        }
    }
}
