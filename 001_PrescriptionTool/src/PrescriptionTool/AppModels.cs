/*
 * Plain mutable data holders for one prescription read from a cache file, with the source file's
 * name, write time and paging numbers, plus its detail lines.
 */
using System;
using System.Collections.Generic;

internal sealed class PrescriptionRecord
{
    public int Id;
    public int RegId;
    public string PetName;
    public string CustomerName;
    public string PhysicianName;
    public string DrugNameType;
    public DateTime CreateTime;
    public string CacheFile;
    public DateTime CacheLastWriteTime;
    public int CacheTotal;
    public int CachePage;
    /// <summary>
    /// Initialised here so code can add details without a null check.
    /// </summary>
    public List<PrescriptionDetail> Details = new List<PrescriptionDetail>();
}

internal sealed class PrescriptionDetail
{
    public string Id;
    public string Name;
    public int ProductType;
    public int DrugType;
}
