/*
 * Sorts prescription details into printable medicine items, groups them by keyword category and
 * turns each group into a work item. It also holds helpers for finding the clinic software folder,
 * comparing versions, opening links and handling text lines. Decide runs first and produces a
 * Decision. CreateWorkItems then passes Decision.PrintableDetails through CategorizeDetails and
 * emits one item per group. FindAppDir walks CandidateAppDirs lazily and stops at the first folder
 * ValidateAppDir accepts, and all keyword matching goes through ContainsAny.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

internal static class Core
{
    /// <summary>
    /// NormalizeDoctor maps this picker text to an empty string, meaning no doctor name.
    /// </summary>
    public const string AllDoctorsText = "全部医生（不筛选）";
    private static readonly string HisDirName = "动物" + "医院" + "诊疗" + "管理" + "系统";
    /// <summary>
    /// OpenUrl launches a link only if its host equals one of these entries or is a subdomain of
    /// one.
    /// </summary>
    private static readonly string[] AllowedUrlHosts = new[] { "zl.veter.cn", "gitee.com", "github.com" };

    /// <summary>
    /// Joins the non-blank names with " | " and returns the first keyword, in keyword order, found
    /// as a case-sensitive substring. It returns "" when nothing matches or either input is null.
    /// Example: names {"A", "B2"} with keywords {"X", "B"} yield "B".
    /// </summary>
    public static string ContainsAny(IEnumerable<string> names, IEnumerable<string> keywords)
    {
        string joined = string.Join(" | ", (names ?? new string[0]).Where(s => !string.IsNullOrWhiteSpace(s)).ToArray());
        foreach (string keyword in keywords ?? new List<string>())
        {
            if (!string.IsNullOrWhiteSpace(keyword) && joined.Contains(keyword))
            {
                return keyword;
            }
        }
        return "";
    }

    public static string NormalizeDoctor(string text)
    {
        string value = (text ?? "").Trim();
        return value == AllDoctorsText ? "" : value;
    }

    /// <summary>
    /// The type-code checks run before the name-keyword checks, and any single match accepts the
    /// detail; a null detail is rejected.
    /// </summary>
    public static bool IsPrintableMedicineDetail(PrescriptionDetail detail, RuleSet ruleSet)
    {
        if (detail == null)
        {
            return false;
        }
        if (detail.ProductType == 1001)
        {
            return true;
        }
        if ((detail.DrugType == 1046 || detail.DrugType == 1049) && detail.ProductType != 1002)
        {
            return true;
        }
        if (!string.IsNullOrEmpty(ContainsAny(new[] { detail.Name }, ruleSet.AnesthesiaKeywords)))
        {
            return true;
        }
        if (!string.IsNullOrEmpty(ContainsAny(new[] { detail.Name }, ruleSet.ImmunizationDewormingKeywords)))
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// A detail that matches a lab keyword is dropped even if it would otherwise be printable. With
    /// no printable details, the decision is negative and lists every non-blank detail name.
    /// Otherwise it carries the printable names, the removed lab names, the non-empty printable Ids
    /// and the printable details themselves.
    /// </summary>
    public static Decision Decide(PrescriptionRecord record, RuleSet ruleSet)
    {
        List<PrescriptionDetail> labInspection = new List<PrescriptionDetail>();
        List<PrescriptionDetail> printable = new List<PrescriptionDetail>();
        foreach (PrescriptionDetail detail in record.Details)
        {
            if (!string.IsNullOrEmpty(ContainsAny(new[] { detail.Name }, ruleSet.LabOrInspectionKeywords)))
            {
                labInspection.Add(detail);
            }
            else if (IsPrintableMedicineDetail(detail, ruleSet))
            {
                printable.Add(detail);
            }
        }

        List<string> names = printable.Select(d => d.Name).Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
        List<string> removedLabNames = labInspection.Select(d => d.Name).Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
        if (printable.Count == 0)
        {
            List<string> allNames = record.Details.Select(d => d.Name).Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
            return new Decision(false, "无药品/疫苗/驱虫/麻醉，仅费用/耗材/操作类", allNames, removedLabNames, new List<string>(), new List<PrescriptionDetail>());
        }

        // The reason mentions removed lab or inspection items only when at least one was found.
        string reason = removedLabNames.Count > 0
            ? "仅保留药品/疫苗/驱虫/麻醉，已剔除化验/检查及非药品明细"
            : "仅保留药品/疫苗/驱虫/麻醉明细";
        return new Decision(true, reason, names, removedLabNames, printable.Select(d => d.Id).Where(s => !string.IsNullOrEmpty(s)).ToList(), printable);
    }

    /// <summary>
    /// Anesthesia keywords take precedence over immunization/deworming keywords, and everything
    /// else goes to the general drug bucket. Groups come back in the fixed order drug, anesthesia,
    /// immunization, and empty buckets are omitted. Each keyword group records the first keyword
    /// matched across all its names.
    /// </summary>
    public static List<CategoryDetailGroup> CategorizeDetails(List<PrescriptionDetail> details, RuleSet ruleSet)
    {
        List<PrescriptionDetail> drug = new List<PrescriptionDetail>();
        List<PrescriptionDetail> anesthesia = new List<PrescriptionDetail>();
        List<PrescriptionDetail> immunization = new List<PrescriptionDetail>();

        foreach (PrescriptionDetail detail in details ?? new List<PrescriptionDetail>())
        {
            if (!string.IsNullOrEmpty(ContainsAny(new[] { detail.Name }, ruleSet.AnesthesiaKeywords)))
            {
                anesthesia.Add(detail);
            }
            else if (!string.IsNullOrEmpty(ContainsAny(new[] { detail.Name }, ruleSet.ImmunizationDewormingKeywords)))
            {
                immunization.Add(detail);
            }
            else
            {
                drug.Add(detail);
            }
        }

        List<CategoryDetailGroup> groups = new List<CategoryDetailGroup>();
        if (drug.Count > 0)
        {
            groups.Add(new CategoryDetailGroup("门诊药", "", drug));
        }
        if (anesthesia.Count > 0)
        {
            groups.Add(new CategoryDetailGroup("麻醉相关", ContainsAny(anesthesia.Select(d => d.Name), ruleSet.AnesthesiaKeywords), anesthesia));
        }
        if (immunization.Count > 0)
        {
            groups.Add(new CategoryDetailGroup("免疫驱虫相关", ContainsAny(immunization.Select(d => d.Name), ruleSet.ImmunizationDewormingKeywords), immunization));
        }
        return groups;
    }

    /// <summary>
    /// Makes one WorkItem per category group and skips any group in which no detail has an Id.
    /// Items and DetailIds hold only that group's entries, while the lab names and record metadata
    /// are the same on every item.
    /// </summary>
    public static List<WorkItem> CreateWorkItems(PrescriptionRecord record, Decision decision, RuleSet ruleSet)
    {
        List<WorkItem> items = new List<WorkItem>();
        foreach (CategoryDetailGroup group in CategorizeDetails(decision.PrintableDetails, ruleSet))
        {
            List<string> detailIds = group.Details.Select(d => d.Id).Where(s => !string.IsNullOrEmpty(s)).ToList();
            if (detailIds.Count == 0)
            {
                continue;
            }
            items.Add(new WorkItem
            {
                Time = record.CreateTime.ToString("yyyy-MM-dd HH:mm:ss"),
                Pet = record.PetName,
                Customer = record.CustomerName,
                PrescriptionId = record.Id,
                RegId = record.RegId,
                Category = group.Category,
                AnesthesiaKeyword = group.Keyword,
                Reason = decision.Reason + "；分类：" + group.Category,
                Items = string.Join(" | ", group.Details.Select(d => d.Name).Where(s => !string.IsNullOrWhiteSpace(s)).ToArray()),
                RemovedLabItems = string.Join(" | ", decision.LabNames.ToArray()),
                DetailIds = string.Join(",", detailIds.ToArray()),
                CacheFile = record.CacheFile,
                DrugNameType = record.DrugNameType
            });
        }
        return items;
    }

    /// <summary>
    /// The first failing check sets a message and returns false. The folder must exist, contain all
    /// four fixed files, and contain at least one of the two resource files.
    /// </summary>
    public static bool ValidateAppDir(string dir, out string error)
    {
        error = "";
        if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
        {
            error = "诊疗软件路径不存在。";
            return false;
        }
        foreach (string name in new[] { "HIHSClient.exe", "FastReport.dll", "Newtonsoft.Json.dll", "PrescriptTemplate.frx" })
        {
            if (!File.Exists(Path.Combine(dir, name)))
            {
                error = "诊疗软件路径缺少关键文件：" + name;
                return false;
            }
        }
        if (!File.Exists(Path.Combine(dir, "Resource.json")) && !File.Exists(Path.Combine(dir, "Resource.data")))
        {
            error = "诊疗软件路径缺少 Resource.json 或 Resource.data。";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Returns null when no candidate passes; because the enumeration is lazy, the disk search ends
    /// at the first match.
    /// </summary>
    public static string FindAppDir()
    {
        string error;
        foreach (string candidate in CandidateAppDirs())
        {
            if (ValidateAppDir(candidate, out error))
            {
                return candidate;
            }
        }
        return null;
    }

    /// <summary>
    /// Yields the fixed folder under the C: root first. Then, under each existing Program Files,
    /// desktop and Start menu root, it yields every folder up to four levels deep whose own name
    /// contains a marker.
    /// </summary>
    public static IEnumerable<string> CandidateAppDirs()
    {
        yield return "C:\\" + HisDirName;
        string[] roots = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
            Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu)
        };
        foreach (string root in roots)
        {
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
            {
                continue;
            }
            foreach (string dir in SafeEnumerateDirectories(root, "*", 3))
            {
                string name = Path.GetFileName(dir);
                if (name.Contains("动物") || name.Contains("诊疗") || name.IndexOf("HIHS", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    yield return dir;
                }
            }
        }
    }

    /// <summary>
    /// Walks the tree pre-order, yielding each folder before its subtree. Depth 3 reaches four
    /// levels, because depth 0 still lists children. A folder whose listing throws is skipped
    /// rather than ending the whole walk.
    /// </summary>
    private static IEnumerable<string> SafeEnumerateDirectories(string root, string pattern, int depth)
    {
        string[] current;
        if (depth < 0)
        {
            yield break;
        }
        try
        {
            // The listing sits in its own try block because C# does not allow yield return inside
            // a try that has a catch clause.
            current = Directory.GetDirectories(root, pattern);
        }
        catch
        {
            yield break;
        }
        foreach (string dir in current)
        {
            yield return dir;
            foreach (string child in SafeEnumerateDirectories(dir, pattern, depth - 1))
            {
                yield return child;
            }
        }
    }

    /// <summary>
    /// Strips any leading v/V and compares both values as System.Version, so "v1.10" sorts after
    /// "1.9". If either side fails to parse, it falls back to an ordinal case-insensitive
    /// comparison of the raw inputs.
    /// </summary>
    public static int CompareVersions(string left, string right)
    {
        Version leftVersion;
        Version rightVersion;
        string leftText = (left ?? "").Trim();
        string rightText = (right ?? "").Trim();
        if (Version.TryParse(leftText.TrimStart('v', 'V'), out leftVersion) && Version.TryParse(rightText.TrimStart('v', 'V'), out rightVersion))
        {
            return leftVersion.CompareTo(rightVersion);
        }
        return string.Compare(left, right, StringComparison.OrdinalIgnoreCase);
    }

    public static bool OpenUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return false;
        }
        Uri uri;
        if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
        {
            return false;
        }
        if (uri.Scheme != Uri.UriSchemeHttps)
        {
            return false;
        }
        bool allowed = false;
        foreach (string host in AllowedUrlHosts)
        {
            // The leading dot means a host that merely ends with the same characters, without a
            // dot boundary, does not match.
            if (string.Equals(uri.Host, host, StringComparison.OrdinalIgnoreCase) || uri.Host.EndsWith("." + host, StringComparison.OrdinalIgnoreCase))
            {
                allowed = true;
                break;
            }
        }
        if (!allowed)
        {
            return false;
        }
        // Shell execution hands the https link to the system's default handler.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = uri.AbsoluteUri,
            UseShellExecute = true
        });
        return true;
    }

    /// <summary>
    /// Embedded double quotes get a backslash, and null becomes an empty quoted string.
    /// </summary>
    public static string Quote(string value)
    {
        return "\"" + (value ?? "").Replace("\"", "\\\"") + "\"";
    }

    public static string JoinLines(IEnumerable<string> values)
    {
        return string.Join(Environment.NewLine, (values ?? new List<string>()).ToArray());
    }

    /// <summary>
    /// Splits on CRLF or LF, trims each line, drops blank lines and removes duplicates while
    /// keeping first-seen order.
    /// </summary>
    public static List<string> SplitLines(string text)
    {
        return (text ?? "").Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim()).Where(s => s.Length > 0).Distinct().ToList();
    }
}
