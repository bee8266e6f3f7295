/*
 * Defines the keyword lists that classify prescription items and normalises them for storage.
 * CreateDefault builds the built-in lists. EnsureDefaults fills missing lists, folds the
 * whole-prescription exclusion list into the lab list, then clears the exclusion and
 * printable-medicine lists. ToPersisted runs EnsureDefaults and copies the three remaining lists
 * into a RuleSetPersisted, with MergeLists doing the trimming and de-duplication throughout.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal sealed class RuleSet
{
    public List<string> ExcludedWholePrescriptionKeywords { get; set; }
    public List<string> LabOrInspectionKeywords { get; set; }
    public List<string> AnesthesiaKeywords { get; set; }
    public List<string> ImmunizationDewormingKeywords { get; set; }
    public List<string> PrintableMedicineKeywords { get; set; }

    /// <summary>
    /// Every exclusion keyword also appears in the lab list, so merging the defaults adds nothing
    /// new; the printable-medicine keywords are the first eight immunization/deworming entries.
    /// </summary>
    public static RuleSet CreateDefault()
    {
        return new RuleSet
        {
            ExcludedWholePrescriptionKeywords = new List<string>
            {
                "熊去氧胆酸片",
                "醋酸奥曲肽注射液",
                "注射用白酶蛇毒血凝酶",
                "醋酸甲泼尼龙无菌注射液",
                "促红素注射液",
                "碳酸镳",
                "肝素钠注射液",
                "注射用水溶性维生素",
                "罗硝唑",
                "甲硝唑注射液"
            },
            LabOrInspectionKeywords = new List<string>
            {
                "注射用白眉蛇毒血凝酶1KU",
                "熊去氧胆酸片",
                "醋酸奥曲肽注射液",
                "注射用白酶蛇毒血凝酶",
                "醋酸甲泼尼龙无菌注射液",
                "促红素注射液",
                "碳酸镳",
                "肝素钠注射液",
                "注射用水溶性维生素",
                "罗硝唑",
                "甲硝唑注射液",
                "血常规",
                "血涂片",
                "生化",
                "试剂盘",
                "抗体",
                "抗原",
                "检测试纸",
                "检测",
                "检验",
                "PCR",
                "尿检",
                "粪检",
                "便检",
                "猫细小",
                "疱疹病毒",
                "杯状病毒",
                "FPV",
                "FHV",
                "FCV"
            },
            AnesthesiaKeywords = new List<string>
            {
                "丙泊酚",
                "异氟烷",
                "布托啡诺",
                "右美托咪定",
                "阿替美唑",
                "利多卡因",
                "替来他明",
                "唑拉西泮",
                "舒泰",
                "多咪静",
                "咔哒醒",
                "宠弗宁",
                "保适宁"
            },
            ImmunizationDewormingKeywords = new List<string>
            {
                "驱虫",
                "体内外同驱",
                "大宠爱",
                "爱沃克",
                "尼可信",
                "超可信",
                "海乐妙",
                "拜宠清",
                "疫苗",
                "免疫",
                "妙三多",
                "狂犬"
            },
            PrintableMedicineKeywords = new List<string>
            {
                "驱虫",
                "体内外同驱",
                "大宠爱",
                "爱沃克",
                "尼可信",
                "超可信",
                "海乐妙",
                "拜宠清"
            }
        };
    }

    public void EnsureDefaults()
    {
        RuleSet defaults = CreateDefault();
        // Only null lists are replaced here; an empty lab or anesthesia list stays empty, unlike
        // the immunization check below.
        if (LabOrInspectionKeywords == null)
        {
            LabOrInspectionKeywords = defaults.LabOrInspectionKeywords;
        }
        if (AnesthesiaKeywords == null)
        {
            AnesthesiaKeywords = defaults.AnesthesiaKeywords;
        }
        // Must run before PrintableMedicineKeywords is cleared below: a null or empty immunization
        // list takes over that list (the same instance) when it has entries, else the defaults.
        if (ImmunizationDewormingKeywords == null || ImmunizationDewormingKeywords.Count == 0)
        {
            ImmunizationDewormingKeywords = PrintableMedicineKeywords != null && PrintableMedicineKeywords.Count > 0
                ? PrintableMedicineKeywords
                : defaults.ImmunizationDewormingKeywords;
        }
        // Exclusion keywords become lab keywords, e.g. lab ["a"] and exclusions [" b ", "a"] give
        // ["a", "b"]; with the exclusion list then null, a second call only re-cleans the lab
        // list.
        LabOrInspectionKeywords = MergeLists(LabOrInspectionKeywords, ExcludedWholePrescriptionKeywords);
        ExcludedWholePrescriptionKeywords = null;
        PrintableMedicineKeywords = null;
    }

    /// <summary>
    /// Mutates this instance through EnsureDefaults before copying; each persisted list is a fresh,
    /// trimmed, de-duplicated list.
    /// </summary>
    public RuleSetPersisted ToPersisted()
    {
        EnsureDefaults();
        return new RuleSetPersisted
        {
            LabOrInspectionKeywords = MergeLists(LabOrInspectionKeywords, null),
            AnesthesiaKeywords = MergeLists(AnesthesiaKeywords, null),
            ImmunizationDewormingKeywords = MergeLists(ImmunizationDewormingKeywords, null)
        };
    }

    /// <summary>
    /// Concatenates both inputs in order, treating null as empty, skips blank values, trims the
    /// rest and keeps the first of each exact, case-sensitive duplicate; List.Contains makes this
    /// quadratic in list size.
    /// </summary>
    private static List<string> MergeLists(IEnumerable<string> first, IEnumerable<string> second)
    {
        List<string> result = new List<string>();
        foreach (string value in (first ?? new string[0]).Concat(second ?? new string[0]))
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }
            string clean = value.Trim();
            if (!result.Contains(clean))
            {
                result.Add(clean);
            }
        }
        return result;
    }
}

/// <summary>
/// Holds only the three lists that survive EnsureDefaults, so saved rules carry no exclusion or
/// printable-medicine list.
/// </summary>
internal sealed class RuleSetPersisted
{
    public List<string> LabOrInspectionKeywords { get; set; }
    public List<string> AnesthesiaKeywords { get; set; }
    public List<string> ImmunizationDewormingKeywords { get; set; }
}

/// <summary>
/// Fields are fixed at construction, though the Details list itself can still be changed by whoever
/// holds it.
/// </summary>
internal sealed class CategoryDetailGroup
{
    public readonly string Category;
    public readonly string Keyword;
    public readonly List<PrescriptionDetail> Details;

    public CategoryDetailGroup(string category, string keyword, List<PrescriptionDetail> details)
    {
        Category = category;
        Keyword = keyword;
        Details = details;
    }
}
