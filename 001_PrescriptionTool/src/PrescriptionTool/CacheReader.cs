/*
 * Scans two cache folders under an app directory for JSON payloads that carry prescriptions and
 * turns them into PrescriptionRecord objects. Read walks the files from CacheFiles and decodes
 * each through ReadCacheText, gunzipping when needed. It then deserializes the text and passes
 * each row with a prescription_details array to BuildRecord, along with rows nested under
 * prescription_list. The Dict, Arr, Str, Int and First helpers absorb missing keys, nulls and
 * wrong types, so odd JSON yields empty strings or zeros rather than exceptions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Web.Script.Serialization;

internal static class CacheReader
{
    public static List<PrescriptionRecord> Read(string appDir, JavaScriptSerializer serializer)
    {
        List<PrescriptionRecord> result = new List<PrescriptionRecord>();
        foreach (string file in CacheFiles(appDir))
        {
            string text;
            try
            {
                // The cheap substring test avoids deserializing files that cannot hold
                // prescriptions; a read or decode failure also just skips the file.
                text = ReadCacheText(file);
                if (!text.Contains("prescription_details"))
                {
                    continue;
                }
            }
            catch
            {
                continue;
            }
            try
            {
                // Any exception from here on abandons the rest of this file, but records already
                // added from it stay in the result.
                Dictionary<string, object> root = serializer.DeserializeObject(text) as Dictionary<string, object>;
                Dictionary<string, object> data = Dict(root, "data");
                // Rows come from data.list when the payload is paged, otherwise from data itself
                // when it is an array; a string value would also pass Arr, but its characters fail
                // the dictionary cast below and are skipped.
                IEnumerable rows = Arr(data, "list") ?? Arr(root, "data");
                if (rows == null)
                {
                    continue;
                }
                // Missing or non-numeric total and page become 0, including when data is null.
                int total = Int(data, "total");
                int page = Int(data, "page");
                foreach (object entry in rows)
                {
                    Dictionary<string, object> row = entry as Dictionary<string, object>;
                    if (row == null)
                    {
                        continue;
                    }
                    // A row can contribute itself and also each nested prescription, so one row
                    // may yield several records.
                    if (Arr(row, "prescription_details") != null)
                    {
                        result.Add(BuildRecord(row, null, file, total, page));
                    }
                    IEnumerable nested = Arr(row, "prescription_list");
                    if (nested != null)
                    {
                        foreach (object child in nested)
                        {
                            Dictionary<string, object> nestedRow = child as Dictionary<string, object>;
                            if (nestedRow != null && Arr(nestedRow, "prescription_details") != null)
                            {
                                // The outer row is passed as parent so nested records can borrow
                                // its pet, customer and physician names when their own are blank.
                                result.Add(BuildRecord(nestedRow, row, file, total, page));
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }
        return result;
    }

    /// <summary>
    /// Copies ids, names and cache bookkeeping into a new record; numbers that fail to parse become
    /// 0 and blank names fall back to the parent row.
    /// </summary>
    private static PrescriptionRecord BuildRecord(Dictionary<string, object> row, Dictionary<string, object> parent, string file, int total, int page)
    {
        PrescriptionRecord record = new PrescriptionRecord
        {
            Id = Int(row, "id"),
            RegId = Int(row, "reg_id"),
            PetName = First(row, parent, "pet_name"),
            CustomerName = First(row, parent, "cus_name"),
            PhysicianName = First(row, parent, "physician_name"),
            DrugNameType = Str(row, "drug_name_type"),
            CacheFile = file,
            CacheLastWriteTime = File.GetLastWriteTime(file),
            CacheTotal = total,
            CachePage = page
        };
        DateTime createTime;
        // On a missing or unparsable create_time, TryParse yields DateTime.MinValue, which becomes
        // CreateTime.
        DateTime.TryParse(Str(row, "create_time"), CultureInfo.InvariantCulture, DateTimeStyles.None, out createTime);
        record.CreateTime = createTime;
        IEnumerable details = Arr(row, "prescription_details");
        if (details != null)
        {
            foreach (object entry in details)
            {
                Dictionary<string, object> item = entry as Dictionary<string, object>;
                // Non-object entries in the details array are dropped rather than failing the
                // record.
                if (item == null)
                {
                    continue;
                }
                record.Details.Add(new PrescriptionDetail
                {
                    Id = Str(item, "id"),
                    Name = DetailName(item),
                    ProductType = Int(item, "product_type"),
                    DrugType = Int(item, "drug_type")
                });
            }
        }
        return record;
    }

    /// <summary>
    /// Lazily yields candidate files from both roots in order; a root that is absent or cannot be
    /// listed is skipped.
    /// </summary>
    private static IEnumerable<string> CacheFiles(string appDir)
    {
        string[] roots = new string[]
        {
            Path.Combine(appDir, "caches", "Cache"),
            Path.Combine(appDir, "CefCaches", "Cache")
        };
        foreach (string root in roots)
        {
            if (!Directory.Exists(root))
            {
                continue;
            }
            string[] files;
            try
            {
                // Only entries whose names start with f_ are considered.
                files = Directory.GetFiles(root, "f_*");
            }
            catch
            {
                continue;
            }
            foreach (string file in files)
            {
                bool keep = false;
                try
                {
                    // Files of 5,000,000 bytes or more, or whose size cannot be read, are left out
                    // so they are not loaded whole into memory by ReadCacheText.
                    keep = new FileInfo(file).Length < 5000000L;
                }
                catch
                {
                }
                if (keep)
                {
                    yield return file;
                }
            }
        }
    }

    /// <summary>
    /// Returns the file as UTF-8 text, decompressing it first when it starts with the gzip magic
    /// bytes 0x1F 0x8B.
    /// </summary>
    public static string ReadCacheText(string file)
    {
        byte[] bytes = File.ReadAllBytes(file);
        if (bytes.Length >= 2 && bytes[0] == 31 && bytes[1] == 139)
        {
            // The whole decompressed payload is buffered in memory; the size limit in CacheFiles
            // applies to the compressed file, not to this output.
            using (MemoryStream input = new MemoryStream(bytes))
            using (GZipStream gzip = new GZipStream(input, CompressionMode.Decompress))
            using (MemoryStream output = new MemoryStream())
            {
                gzip.CopyTo(output);
                bytes = output.ToArray();
            }
        }
        return Encoding.UTF8.GetString(bytes);
    }

    /// <summary>
    /// Takes the first non-blank name in priority order; e.g. an empty drug_name with
    /// drugs_nick_name set returns the nickname, and all keys blank give an empty string.
    /// </summary>
    private static string DetailName(Dictionary<string, object> d)
    {
        string[] keys = new string[] { "drug_name", "drugs_nick_name", "common_name", "common_name_two", "english_name", "ingredient" };
        for (int i = 0; i < keys.Length; i++)
        {
            string v = Str(d, keys[i]);
            if (!string.IsNullOrWhiteSpace(v))
            {
                return v;
            }
        }
        return "";
    }

    private static Dictionary<string, object> Dict(Dictionary<string, object> d, string key)
    {
        if (d == null || !d.ContainsKey(key))
        {
            return null;
        }
        return d[key] as Dictionary<string, object>;
    }

    /// <summary>
    /// Returns null for a missing key or a value that is not enumerable; a string value does count
    /// as enumerable.
    /// </summary>
    private static IEnumerable Arr(Dictionary<string, object> d, string key)
    {
        if (d == null || !d.ContainsKey(key))
        {
            return null;
        }
        return d[key] as IEnumerable;
    }

    /// <summary>
    /// Missing keys and null values read as an empty string; other values are formatted with the
    /// invariant culture, so a decimal 12.5 gives "12.5".
    /// </summary>
    private static string Str(Dictionary<string, object> d, string key)
    {
        if (d == null || !d.ContainsKey(key) || d[key] == null)
        {
            return "";
        }
        return Convert.ToString(d[key], CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Prefers the row's value and falls back to the parent's when the row's is blank; a null
    /// parent yields an empty string.
    /// </summary>
    private static string First(Dictionary<string, object> row, Dictionary<string, object> parent, string key)
    {
        string v = Str(row, key);
        return string.IsNullOrWhiteSpace(v) ? Str(parent, key) : v;
    }

    /// <summary>
    /// NumberStyles.Any accepts forms such as "1,234" (1234) or "12.0" (12), while "12.5", text or
    /// a missing key fail and give 0.
    /// </summary>
    private static int Int(Dictionary<string, object> d, string key)
    {
        int value;
        return int.TryParse(Str(d, key), NumberStyles.Any, CultureInfo.InvariantCulture, out value) ? value : 0;
    }
}
