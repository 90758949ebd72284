/*
 * Plain data model for a charting document: metadata strings, tags, records, samples and notes,
 * plus option, project and view-state holders. BuildSummary flattens a document into nested
 * string-keyed dictionaries and arrays. The record list is capped by a limit, and each record is
 * described through DescribeRecord, which also pulls a category property and an
 * ImportService-resolved chain.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Charting;

internal sealed class Sample
{
    public int Index;
    public string Caption = Resources.Strings.q(), Source = Resources.Strings.q(), Unit = Resources.Strings.q(), Remark = Resources.Strings.q();
    /// <summary>
    /// Each sample starts with three-element Low and High arrays.
    /// </summary>
    public double[] Low = new double[3], High = new double[3];
    public double? Weight;
    public object Extra;
}

internal sealed class ProjectDocument
{
    /// <summary>
    /// With 350 records and limit 300, the first 300 are described and the overflow entry is 50.
    /// With 250 records it is 0, because Math.Max keeps it from going negative. Samples are never
    /// capped, and each becomes its own dictionary.
    /// </summary>
    public Dictionary<string, object> BuildSummary(int limit = 300)
    {
        return new Dictionary<string, object> {
            [Resources.Strings.yz()] = this.Title, [Resources.Strings.aAi()] = this.Subject, [Resources.Strings.BCs()] = this.Author, [Resources.Strings.BRS()] = this.Comment,
            [Resources.Strings.BRs()] = this.Category, [Resources.Strings.BRT()] = this.Tags.ToArray(), [Resources.Strings.BRt()] = Records.Take(limit).Select(DescribeRecord).ToArray(), [Resources.Strings.BRU()] = Math.Max(0, Records.Count - limit),
            [Resources.Strings.BRu()] = Samples.Select(sample => (object)new Dictionary<string, object> {
            [Resources.Strings.cnB()] = sample.Index, [Resources.Strings.cnb()] = sample.Caption, [Resources.Strings.aTd()] = sample.Source, [Resources.Strings.CWd()] = sample.Weight,
            [Resources.Strings.wm()] = sample.Unit, [Resources.Strings.cnC()] = sample.Remark, [Resources.Strings.cnc()] = sample.Low, [Resources.Strings.Btj()] = sample.High }).ToArray() };
    }

    public Record FindRecordByName(string name)
    {
        // Case-insensitive. The first match wins when names repeat, and null is returned when none
        // match.
        return Records.FirstOrDefault(record => string.Equals(record.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    private object DescribeRecord(Record record)
    {
        return new Dictionary<string, object> {
        [Resources.Strings.akK()] = record.Name, [Resources.Strings.BRV()] = record.Kind, [Resources.Strings.BRv()] = record.IsVisible, [Resources.Strings.BJC()] = record.IsLocked, [Resources.Strings.BPR()] = record.Detail,
        [Resources.Strings.BRW()] = record.Properties.TryGetValue(this.Category ?? Resources.Strings.q(), out var value) ? value : Resources.Strings.q(),
        [Resources.Strings.BRw()] = ImportService.ResolveChain(this, record, Array.Empty<string>()).ToArray() };
    }

    public string Title = Resources.Strings.q(), Subject = Resources.Strings.q(), Author = Resources.Strings.q(), Comment = Resources.Strings.q(), Category = Resources.Strings.q();
    public List<string> Tags = new List<string>();
    public List<Record> Records = new List<Record>();
    public List<Sample> Samples = new List<Sample>();
    public List<Note> Notes = new List<Note>();
}

internal sealed class Record
{
    public string Label = Resources.Strings.q(), Name = Resources.Strings.q(), Kind = Resources.Strings.RJ(), Detail = Resources.Strings.q();
    public bool IsVisible, IsLocked, IsHidden, IsSelected, IsEnabled, IsDefault, IsDirty;
    public Dictionary<string, string> Properties = new Dictionary<string, string>();
    public object Payload;
}

internal sealed class Note
{
    public string Title = Resources.Strings.q(), Body = Resources.Strings.q(), Writer = Resources.Strings.q();
    public object Data;
}

internal sealed class Options2
{
    public static readonly string[] DefaultKeys = { Resources.Strings.BRX(), Resources.Strings.BRx(), Resources.Strings.BRY(), Resources.Strings.BRy(), Resources.Strings.tt(), Resources.Strings.BRZ(), Resources.Strings.BRz() };

    public static readonly string[] FallbackKeys = { Resources.Strings.BrA(), Resources.Strings.Bra(), Resources.Strings.BrB() };
    public bool UseDefaults;
    public int Level;
    public string Prefix = Resources.Strings.q(), Suffix = Resources.Strings.q(), ServerUrl = Resources.Strings.q(), ApiKey = Resources.Strings.q(), UserName = Resources.Strings.q(), Culture = Resources.Strings.RJ(),
    FilePath = Resources.Strings.q(), OutputFolder = Resources.Strings.q(), Template = Resources.Strings.q(), Signature = Resources.Strings.q();
    public double? Threshold;
    public List<ColumnItem> Items = new List<ColumnItem>();
}

internal sealed class Project
{
    public string Name;
    public List<Shape> Elements = new List<Shape>();
    public List<Anchor> Shapes = new List<Anchor>();
    public List<string> Labels = new List<string>();
    public string Remarks = Resources.Strings.q();
}

internal sealed class ViewState
{
    public Options2 CurrentOptions;
    public bool IsExpanded, IsLoaded;
    public string Filter = Resources.Strings.q();
    public string Query = Resources.Strings.q();
    public bool ShowGrid = true, ShowLabels = true;
    public string SortBy = Resources.Strings.q();
}
