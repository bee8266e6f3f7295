/*
 * Carries results between processing stages: Decision holds a print verdict with its reason and
 * the names, lab names, detail ids and details behind it, while WorkItem and GridRow are
 * flattened, mostly string forms of a processed prescription.
 */
using System.Collections.Generic;

internal sealed class Decision
{
    public readonly bool Print;
    public readonly string Reason;
    /// <summary>
    /// Readonly fixes these references after construction, but the lists themselves stay mutable.
    /// </summary>
    public readonly List<string> Names;
    public readonly List<string> LabNames;
    public readonly List<string> DetailIds;
    public readonly List<PrescriptionDetail> PrintableDetails;

    public Decision(bool print, string reason, List<string> names, List<string> labNames, List<string> detailIds, List<PrescriptionDetail> printableDetails)
    {
        Print = print;
        Reason = reason;
        Names = names;
        LabNames = labNames;
        DetailIds = detailIds;
        PrintableDetails = printableDetails;
    }
}

internal sealed class WorkItem
{
    public string Time;
    public string Pet;
    public string Customer;
    public int PrescriptionId;
    public int RegId;
    public string Category;
    public string AnesthesiaKeyword;
    public string Reason;
    public string Items;
    public string RemovedLabItems;
    public string DetailIds;
    public string CacheFile;
    public string DrugNameType;
}

internal sealed class GridRow
{
    /// <summary>
    /// Auto-properties, unlike WorkItem's fields, are visible to property-based reflection such as
    /// WinForms data binding.
    /// </summary>
    public string Time { get; set; }
    public string Pet { get; set; }
    public int PrescriptionId { get; set; }
    public string Category { get; set; }
    public string Reason { get; set; }
    public string Items { get; set; }
    public string RemovedLabItems { get; set; }
}
