/*
 * Turns the computed data held by ReportBuilder into report output: header and unit labels, a
 * lookup of one value by size row, a summary table, lettered segments for an edge, point rows,
 * matched accounts and record header lists. Several builders read the shared fields data, profile
 * and computeAllocations, and return an empty result when data is null. FillSection relies on
 * CollectChain to order accounts along an edge and on ReadMeasures for vertex coordinates. The
 * entry methods merge parsed notes, bucket entries and grouped entries into one list, with all
 * wording drawn from resource strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Calculator
{
    public sealed partial class ReportBuilder
    {
        public string Header()
        {
            // Concatenates the profile category, pipeMaterial and one of two resource strings
            // chosen by allowFallback; when profile is null, the null category concatenates as
            // empty text instead of throwing.
            return profile?.Category+Resources.Strings.aNo()+pipeMaterial+Resources.Strings.RB()+(allowFallback?Resources.Strings.q():Resources.Strings.aNP());
        }

        /// <summary>
        /// Builds a fresh list on every get, pairing each term of TermLabelSet with the same term
        /// behind a resource prefix, so callers can change the returned list without touching the
        /// set.
        /// </summary>
        public static IList<(string,string)>TermLabelPairs{get{return TermLabelSet.Select(x=>(x,Resources.Strings.QZ()+x)).ToList();}}

        /// <summary>
        /// Returns (value, text, error): on success the first two are set and error is null, and on
        /// failure only error is set. The size row comes from FindSizeRow, and the value comes from
        /// profile.Lookup, first for the requested variant and then for the default one.
        /// </summary>
        public(double?,string,string)LookupValue(string key,bool useAlternate,double diameter)
        {
            // Unknown keys fail before diameter or profile are touched, so profile need not be set
            // for this error.
            if(!TermLabelMap.ContainsKey(key))
            {
                return(null,null,Resources.Strings.aNp());
            }
            // Written as a negated comparison so that NaN fails too, along with zero and negative
            // diameters.
            if(!(diameter>0))
            {
                return(null,null,Resources.Strings.aNQ());
            }
            // Collects remarks from FindSizeRow and from the fallback below; they are appended to
            // the text as one group.
            List<string>notes=new List<string>();
            string variant=useAlternate?Resources.Strings.Kn():Resources.Strings.SN();
            // The size range follows the variant only when the profile's cacheKey equals a given
            // resource string; otherwise the cacheKey itself selects the range.
            string rangeKey=profile.cacheKey==Resources.Strings.sO()?variant:profile.cacheKey;
            int index=FindSizeRow(diameter,rangeKey,notes);
            double?[] values=profile.Lookup(key,variant);
            string usedVariant=variant;
            // With no table for the requested variant, the default variant is tried and a note
            // records the switch, so the output text names the variant actually used.
            if(values==null)
            {
                values=profile.Lookup(key,Resources.Strings.SN());
                usedVariant=Resources.Strings.SN();
                notes.Add(Resources.Strings.alv());
            }
            // A missing table and an empty cell at the size row both give the same error, naming
            // the term and the row label.
            if(values==null||!values[index].HasValue)
            {
                return(null,null,Resources.Strings.alW()+TermLabelMap[key]+Resources.Strings.es()+NumberedLabelSet[index]);
            }
            // The value is printed with two decimals via FormatValue, after the term, the row
            // label and a variant label derived from usedVariant.
            string text=TermLabelMap[key]+Resources.Strings.es()+NumberedLabelSet[index]+Resources.Strings.sS()+(usedVariant==Resources.Strings.Kn()?Resources.Strings.Kn():Resources.Strings.ml())+Resources.Strings.alw()+FormatValue(values[index].Value,2)+Resources.Strings.EI();
            if(notes.Count>0)
            {
                text+=Resources.Strings.eF()+string.Join(Resources.Strings.KG(),notes)+Resources.Strings.dt();
            }
            return(values[index],text,null);
        }

        /// <summary>
        /// Table dimensions come from fields even when data is null, so callers always get a sized
        /// table. Each account feeds one of three tallies, in branch order: approach accounts with
        /// a segment add length to a cell, accounts with an alternate result add a unique row, and
        /// the rest count sample note headers. An exception inside any account skips only that
        /// account.
        /// </summary>
        public global::Catalog.Table BuildSummary2()
        {
            global::Catalog.Table table=new global::Catalog.Table{Width=lowThreshold,Height=minimumLimit,Spacing=extentX,Margin=extentY};
            if(data==null)
            {
                return table;
            }
            // Ordinal comparison keeps headers that differ only by case as separate counts.
            Dictionary<string,int>headerCounts=new Dictionary<string,int>(StringComparer.Ordinal);
            Dictionary<(string,string,double,double),double>cellTotals=new Dictionary<(string,string,double,double),double>();
            foreach(Account account in data.accounts.Values())
            {
                try
                {
                    if(account.kind==Resources.Strings.alj()&&account.segment!=null)
                    {
                        // Elevation stays 0 when the value is missing or reading it throws, so
                        // such accounts share the zero-elevation cells.
                        double elevation=0;
                        try
                        {
                            double?measured=TryGetNumeric(account.Element,Resources.Strings.ama());
                            if(measured.HasValue)
                            {
                                // The measured value is multiplied by 0.3048 and by 1000, then
                                // rounded to a whole number; for example, 10 gives 3048.
                                elevation=Math.Round(measured.Value*0.3048*1000);
                            }
                        }
                        catch
                        {
                        }
                        (string,string,double,double)cellKey=(account.system??Resources.Strings.q(),account.segment.pipeTypeSource??Resources.Strings.q(),elevation,Math.Round(account.segment.diameter*1000,1));
                        double total;
                        // Cells sum length per owner, pipeTypeSource, elevation and diameter*1000 rounded to one decimal,
                        // e.g. diameter 0.02 keys as 20.0. The rounding lets nearly equal doubles share a
                        // cell.
                        cellTotals[cellKey]=(cellTotals.TryGetValue(cellKey,out total)?total:0)+account.segment.length;
                    }
                    else if(AlternateResults.ContainsKey(GetKey(account.Element)))
                    {
                        ClearanceResult group=AlternateResults.Get(GetKey(account.Element));
                        // Each distinct result is added once: the scan compares all eight fields,
                        // so accounts sharing a result do not duplicate rows. The scan is linear
                        // in the number of rows already present.
                        if(!table.Rows.Any(row=>row.Item1==group.key.ToString()&&BuildDescription(group.Element)==row.Item2&&(group.source??Resources.Strings.q())==row.Item3&&group.flow==row.Item4&&group.head==row.Item5&&group.method==row.Item6&&group.velocity==row.Item7&&group.usedDefaultVelocity==row.Item8))
                        {
                            table.Rows.Add((group.key.ToString(),BuildDescription(group.Element),group.source??Resources.Strings.q(),group.flow,group.head,group.method,group.velocity,group.usedDefaultVelocity));
                        }
                    }
                    else
                    {
                        foreach(Delta sample in account.samples)
                        {
                            // Only samples with a positive factor and a non-empty note are
                            // counted; the header is the text before the first semicolon, trimmed,
                            // so the notes "abc; x" and "abc" both count under "abc".
                            if(sample.factor.HasValue&&sample.factor.Value>0&&!string.IsNullOrEmpty(sample.note))
                            {
                                string header=sample.note.Split(';')[0].Trim();
                                int count;
                                headerCounts[header]=(headerCounts.TryGetValue(header,out count)?count:0)+1;
                            }
                        }
                    }
                }
                catch
                {
                }
            }
            // Headers are sorted with the current culture, so their order can differ between
            // machines. Cells sort by owner, then pipe type source, then elevation; diameter is
            // not a sort key.
            table.Headers=headerCounts.OrderBy(x=>x.Key,StringComparer.CurrentCulture).Select(x=>(x.Key,x.Value)).ToList();
            table.Cells=cellTotals.OrderBy(x=>x.Key.Item1).ThenBy(x=>x.Key.Item2).ThenBy(x=>x.Key.Item3).Select(x=>(x.Key.Item1,x.Key.Item2,x.Key.Item3,x.Key.Item4,x.Value)).ToList();
            return table;
        }

        /// <summary>
        /// Packs start origin X, Y, Z and then end origin X, Y, Z into a six-element array. Returns
        /// null if either end is null or reading an origin throws, and callers then skip the
        /// vertex.
        /// </summary>
        private static double[]ReadMeasures(global::Catalog.A start,global::Catalog.A end)
        {
            try
            {
                return start==null||end==null?null:new double[]{start.OriginX,start.OriginY,start.OriginZ,end.OriginX,end.OriginY,end.OriginZ};
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Uses a format string and a culture both taken from resources rather than the current
        /// culture, so the output does not vary with machine settings; the number sits between two
        /// resource strings.
        /// </summary>
        public static string FormatMeters(double value)
        {
            return Resources.Strings.aNq()+value.ToString(Resources.Strings.aNR(),new CultureInfo(Resources.Strings.CQ()))+Resources.Strings.aNr();
        }

        /// <summary>
        /// Reports computeAllocations directly; FillSection and GetGroupedEntries branch on the
        /// same field.
        /// </summary>
        public bool IsMetric()
        {
            return computeAllocations;
        }

        private string Units()
        {
            return isStrict?Resources.Strings.aNs():Resources.Strings.aNS();
        }

        /// <summary>
        /// With computeAllocations set, a resource prefix is followed by the isStrict-dependent
        /// text from Units; otherwise a single fixed resource string is returned.
        /// </summary>
        public string UnitLabel()
        {
            return computeAllocations?Resources.Strings.aNt()+Units():Resources.Strings.aNT();
        }

        /// <summary>
        /// Fills result with lettered segments for the accounts CollectChain returns along the
        /// edge, then sets scale, bounds and weight. The running segment held in current merges
        /// consecutive accounts of a tagged kind, and standalone kinds close it. When the edge has
        /// no accounts of its own, null is passed to CollectChain and the source lookup below falls
        /// back to data.accounts.
        /// </summary>
        private void FillSection(Edge2 edge,global::Catalog.SampleResult result)
        {
            var chain=CollectChain(edge.parentKey,edge.childIndex,2000,edge.accounts!=null&&edge.accounts.GetCount()>0?edge.accounts:null);
            global::Catalog.Segment2 current=null;
            // lastSample feeds Scale and the closing height segment; lastStartY carries the last
            // approach design flow into segments started without one, and into Weight.
            Delta lastSample=null;
            double lastStartY=0;
            foreach(var link in chain)
            {
                if(link.Item1!=null)
                {
                    Account account=link.Item1;
                    // A sample index beyond the account's samples yields no sample, so angle and
                    // pressure fall to 0 and flow falls back to the account pressure.
                    Delta sample=link.Item2.HasValue&&link.Item2.Value<account.samples.Count?account.samples[link.Item2.Value]:null;
                    // Angle is the sample height minus the account height; for example, 12.5 and
                    // 10 give 2.5.
                    double angle=sample!=null?sample.height-account.height:0;
                    double pressure=sample!=null?sample.loss:0;
                    double flow=sample!=null?sample.pressure:account.pressure;
                    if(sample!=null)
                    {
                        lastSample=sample;
                    }
                    long nodeId=account.Element!=null?account.Element.Id:0;
                    if(account.kind==Resources.Strings.alj()&&account.segment!=null)
                    {
                        ApproachParameters approach=account.segment;
                        lastStartY=approach.designFlow;
                        // Consecutive approach accounts merge into one segment only while the
                        // current segment has the same tag, StartY within 1e-06 and EndY within
                        // 0.001 of diameter*1000. A change in either value starts a new segment.
                        if(current==null||current.Tag!=Resources.Strings.aNU()||Math.Abs(current.StartY-approach.designFlow)>1e-06||Math.Abs(current.EndY-approach.diameter*1000)>0.001)
                        {
                            double endX=0;
                            try
                            {
                                double?measured=TryGetNumeric(account.Element,Resources.Strings.ama());
                                if(measured.HasValue)
                                {
                                    // Same scaling as in BuildSummary2 but without rounding; for
                                    // example, 10 gives 3048.
                                    endX=measured.Value*0.3048*1000;
                                }
                            }
                            catch
                            {
                            }
                            // StartY and EndY store the design flow and diameter*1000, so the
                            // merge test above can compare later accounts against them.
                            current=new global::Catalog.Segment2{Tag=Resources.Strings.aNU(),StartX=approach.accumulatedFlow,StartY=approach.designFlow,EndX=endX,EndY=approach.diameter*1000,Length=approach.velocity,Depth=approach.unitHeadLoss,Temperature=account.pressure};
                            result.Segments.Add(current);
                        }
                        // Length and setup factor accumulate across merged accounts, while Flow is
                        // overwritten and so ends with the last account's value.
                        current.Width+=approach.length;
                        current.Height+=account.setupFactor.GetValueOrDefault();
                        double[]vertex=ReadMeasures(account.entry,sample!=null?sample.connector:null);
                        if(vertex!=null)
                        {
                            current.Vertices.Add(vertex);
                        }
                        current.Angle+=angle;
                        current.Pressure+=pressure;
                        current.Flow=flow;
                        current.NodeIds.Add(nodeId);
                    }
                    else if(account.kind==Resources.Strings.Io()||account.kind==Resources.Strings.all()||account.isMarked)
                    {
                        // Standalone kinds each get their own segment; a mark takes precedence
                        // over the second kind but not over the first.
                        string tag=account.kind==Resources.Strings.Io()?Resources.Strings.Io():account.isMarked?Resources.Strings.aNu():Resources.Strings.all();
                        global::Catalog.Segment2 segment=new global::Catalog.Segment2{Tag=tag,Temperature=account.pressure,Flow=flow,Angle=angle,Pressure=pressure,NodeIds={nodeId}};
                        double[]vertex=ReadMeasures(account.entry,sample!=null?sample.connector:null);
                        if(vertex!=null)
                        {
                            segment.Vertices.Add(vertex);
                        }
                        if(tag==Resources.Strings.Io())
                        {
                            // Only the first standalone kind adds its flag height to
                            // result.Offset; a missing flag adds 0.
                            double offset=account.flag!=null?account.flag.setHeight:0;
                            result.Offset+=offset;
                            segment.Group=Resources.Strings.aNV()+offset.ToString(Resources.Strings.aNR())+Resources.Strings.amU();
                        }
                        else if(tag==Resources.Strings.aNu())
                        {
                            // The marked label shows the flow only when the batch has a limit;
                            // otherwise a fixed resource label is used.
                            segment.Group=account.batch!=null&&account.batch.limit.HasValue?Resources.Strings.aNW()+flow.ToString(Resources.Strings.aNR())+Resources.Strings.amU():Resources.Strings.aNv();
                        }
                        else
                        {
                            segment.Group=Resources.Strings.aNw()+pressure.ToString(Resources.Strings.aNX())+Resources.Strings.amU();
                        }
                        result.Segments.Add(segment);
                        // Clearing current forces the next approach or plain account to start a
                        // new segment after a standalone one.
                        current=null;
                    }
                    else
                    {
                        // Plain accounts join the open tagged segment, or start one that inherits
                        // lastStartY, so a run following an approach carries its design flow.
                        if(current==null||current.Tag!=Resources.Strings.aNU())
                        {
                            current=new global::Catalog.Segment2{Tag=Resources.Strings.aNU(),Temperature=account.pressure,StartY=lastStartY};
                            result.Segments.Add(current);
                        }
                        // Depth is set once, from the first sample with a unit loss, and is kept
                        // afterwards.
                        if(current.Depth==0&&sample!=null&&sample.unitLoss.HasValue)
                        {
                            current.Depth=sample.unitLoss.Value;
                        }
                        current.Height+=sample?.factor??0;
                        double[]vertex=ReadMeasures(account.entry,sample!=null?sample.connector:null);
                        if(vertex!=null)
                        {
                            current.Vertices.Add(vertex);
                        }
                        current.Angle+=angle;
                        current.Pressure+=pressure;
                        current.Flow=flow;
                        current.NodeIds.Add(nodeId);
                    }
                }
            }
            // Scale takes the last sample's pressure, or the edge pressure when the chain had no
            // samples.
            result.Scale=lastSample!=null?lastSample.pressure:edge.Pressure;
            // A height gap above 1e-06 between the last sample and the edge adds a closing segment
            // whose angle is that gap; for example, 15 and 12 give 3.
            if(lastSample!=null&&Math.Abs(lastSample.height-edge.height)>1e-06)
            {
                result.Segments.Add(new global::Catalog.Segment2{Tag=Resources.Strings.aNx(),Angle=lastSample.height-edge.height,Temperature=lastSample.pressure,Flow=edge.Pressure,Group=Resources.Strings.aNY(),NodeIds={edge.Element.Id}});
            }
            // Names run A-B, B-C and so on; after Y-Z the letter stays at Z, so the 26th and every
            // later segment are named Z-Z.
            char letter='A';
            foreach(var segment in result.Segments)
            {
                string from=letter.ToString();
                letter=letter>='Z'?'Z':(char)(letter+1);
                segment.Name=from+"-"+letter;
            }
            global::Catalog.OrderedDictionary<long,Account>accounts=edge.accounts!=null&&edge.accounts.GetCount()>0?edge.accounts:data.accounts;
            Account source=accounts.ContainsKey(edge.parentKey)?accounts.Get(edge.parentKey):null;
            result.Lower=edge.inheritedGain;
            // Upper is the correction of the source sample at childIndex, or 0 when the source or
            // the index is missing or out of range.
            result.Upper=source!=null&&edge.childIndex.HasValue&&edge.childIndex.Value<source.samples.Count?source.samples[edge.childIndex.Value].correction:0;
            // Tolerance is edge pressure minus both bounds plus head loss; for example, 50, 10, 5
            // and 3 give 38.
            result.Tolerance=edge.Pressure-result.Lower-result.Upper+edge.HeadLoss;
            int firstIndex=result.Segments.FindIndex(x=>x.Tag==Resources.Strings.aNU());
            if(firstIndex>=0)
            {
                for(int index=0;index<firstIndex;index++)
                {
                    if(result.Segments[index].Tag==Resources.Strings.aNU())
                    {
                        result.Segments[index].Name+=Resources.Strings.aNy();
                    }
                }
                // The second segment carrying the merge tag gets a resource suffix on its name.
                var next=result.Segments.Skip(firstIndex+1).FirstOrDefault(x=>x.Tag==Resources.Strings.aNU());
                if(next!=null)
                {
                    next.Name+=Resources.Strings.aNZ();
                }
            }
            result.IsActive=computeAllocations;
            // With computeAllocations set, the edge allocation becomes the weight; otherwise the
            // last approach design flow does.
            result.Weight=computeAllocations?edge.allocated:lastStartY;
        }

        /// <summary>
        /// Lists one point per order and per batch that has an element, orders first, skipping
        /// nulls and element-less entries. Values from the matching account in data.accounts take
        /// priority over the order's or batch's own.
        /// </summary>
        public List<global::Catalog.Point2>BuildRows()
        {
            List<global::Catalog.Point2>rows=new List<global::Catalog.Point2>();
            if(data==null)
            {
                return rows;
            }
            foreach(Flag order in data.orders)
            {
                if(order?.Element!=null)
                {
                    Account account=data.accounts.ContainsKey(order.key)?data.accounts.Get(order.key):null;
                    var names=GetNames(order.Element);
                    // A pressure below -1e-09 replaces the status with a fixed resource label;
                    // values between -1e-09 and 0 keep the status.
                    rows.Add(new global::Catalog.Point2{Id=order.Element.Id,Label=string.IsNullOrEmpty(names.Item1)?order.Element.Name??Resources.Strings.q():names.Item1,Name=account?.system??order.system??Resources.Strings.q(),X=order.setHeight,Y=account?.pressure??order.pressure,Z=account?.D??0,Unit=(account?.pressure??order.pressure)< -1e-09?Resources.Strings.aNz():account?.status??Resources.Strings.q(),Group=order.system??Resources.Strings.q(),IsVisible=order.isDefault});
                }
            }
            foreach(Batch batch in data.batches)
            {
                if(batch?.Element!=null)
                {
                    Account account=data.accounts.ContainsKey(batch.key)?data.accounts.Get(batch.key):null;
                    var names=GetNames(batch.Element);
                    double value=account?.pressure??batch.pressure;
                    // Weight is the smallest point weight, or the value itself when the batch has
                    // no points; IsLocked is set when any point has a non-zero correction.
                    double weight=batch.points.Count>0?batch.points.Min(x=>x.weight):value;
                    rows.Add(new global::Catalog.Point2{Id=batch.Element.Id,Label=string.IsNullOrEmpty(names.Item1)?batch.Element.Name??Resources.Strings.q():names.Item1,Name=account?.system??batch.system??Resources.Strings.q(),IsSelected=true,Value=value,Limit=batch.limit,Weight=weight,Unit=account?.status??Resources.Strings.q(),Group=batch.system??Resources.Strings.q(),Category=batch.limitSource??Resources.Strings.q(),IsVisible=batch.missingLimit,IsLocked=batch.points.Any(x=>x.correction!=0)});
                }
            }
            return rows;
        }

        /// <summary>
        /// Collects accounts whose status contains a resource substring, ignoring case, as (id,
        /// description, system, kind, last item) tuples sorted ascending by the last item. An
        /// account that throws while being read is left out.
        /// </summary>
        public List<(long,string,string,string,double)>FindMatches()
        {
            List<(long,string,string,string,double)>matches=new List<(long,string,string,string,double)>();
            if(data==null)
            {
                return matches;
            }
            foreach(Account account in data.accounts.Values())
            {
                try
                {
                    if(account?.Element!=null&&(account.status??Resources.Strings.q()).IndexOf(Resources.Strings.anA(),StringComparison.OrdinalIgnoreCase)>=0)
                    {
                        matches.Add((account.Element.Id,DescribeNode(account.Element),account.system??Resources.Strings.q(),account.kind??Resources.Strings.q(),account.E));
                    }
                }
                catch
                {
                }
            }
            return matches.OrderBy(x=>x.Item5).ToList();
        }

        /// <summary>
        /// Secondary notes are parsed before primary ones, each with its own resource argument;
        /// notes for which ParseEntry returns null are dropped.
        /// </summary>
        public List<global::Catalog.RecordHeader>GetEntries()
        {
            List<global::Catalog.RecordHeader>headers=new List<global::Catalog.RecordHeader>();
            foreach(string note in GetSecondaryNotes())
            {
                global::Catalog.RecordHeader header=global::Catalog.UiText.ParseEntry(note,Resources.Strings.ana());
                if(header!=null)
                {
                    headers.Add(header);
                }
            }
            foreach(string note in GetPrimaryNotes())
            {
                global::Catalog.RecordHeader header=global::Catalog.UiText.ParseEntry(note,Resources.Strings.anB());
                if(header!=null)
                {
                    headers.Add(header);
                }
            }
            return headers;
        }

        /// <summary>
        /// Output order is fixed: base entries, then conflicts, then, when data is set, bucket
        /// entries by ascending key, grouped entries and report entries.
        /// </summary>
        public List<global::Catalog.RecordHeader>GetAllEntries()
        {
            List<global::Catalog.RecordHeader>headers=new List<global::Catalog.RecordHeader>(baseEntries);
            headers.AddRange(conflicts);
            if(data==null)
            {
                return headers;
            }
            foreach(var bucket in data.buckets.Where(HasEntryWithKey).OrderBy(x=>x.Key))
            {
                // Each bucket entry reports its item count in Region; for example, 3 items give 3
                // followed by a resource suffix.
                Account account=data.accounts.Get(bucket.Key);
                var names=GetNames(account.Element);
                headers.Add(new global::Catalog.RecordHeader{Id=bucket.Key,Code=names.Item1,Name=names.Item2,Kind=account.Element.CategoryDisplayName??Resources.Strings.Ke(),Owner=account.system,Location=Resources.Strings.anb(),Region=bucket.Value.items.Count+Resources.Strings.anC()});
            }
            headers.AddRange(GetGroupedEntries());
            headers.AddRange(ToReportEntries());
            return headers;
        }

        /// <summary>
        /// Builds one header per position key whose positions include at least one accepted by
        /// IsNonPositive, in ascending key order, using the first accepted position for names and
        /// category.
        /// </summary>
        internal List<global::Catalog.RecordHeader> GetGroupedEntries()
        {
            List<global::Catalog.RecordHeader> headers = new List<global::Catalog.RecordHeader>();

            if(data==null)
            {
                return headers;
            }

            foreach (var group in data.positions.Values().Where(x => x != null && x.Element != null).GroupBy(x => x.key).OrderBy(g => g.Key))
            {
                var itens = group.Where(IsNonPositive).ToList();

                if (itens.Count == 0)
                    continue;

                var reference = itens[0];
                var nomes = GetNames(reference.Element);

                string valor;
                var hasValueForElement = entries.TryGetValue(group.Key, out var nodeValue);

                // Region text depends on mode: in one mode, an entry whose second item is null
                // selects one label and any other case selects another, while every other mode
                // uses a third label.
                if (mode == Resources.Strings.akh() && hasValueForElement && nodeValue.Item2 == null)
                {
                    valor = Resources.Strings.@and();
                }
                else if (mode == Resources.Strings.akh())
                {
                    valor = Resources.Strings.anD();
                }
                else
                {
                    valor = Resources.Strings.anc();
                }

                (double,string)?detected=mode==Resources.Strings.akH()?FindElevationFromSource(reference.Element):null;
                // Only one mode looks up a detected elevation; the suffix joins its text with its
                // value to two decimals, and it is empty otherwise.
                string between_detection_and_elev=detected.HasValue?global::Catalog.UiText.FormatOptional(detected.Value.Item2+Resources.Strings.eF()+FormatValue(detected.Value.Item1,2)+Resources.Strings.dt()):Resources.Strings.q();

                // Owner joins the distinct systems of the accepted positions, so a repeated system
                // appears once.
                headers.Add(new global::Catalog.RecordHeader
                {
                    Id = group.Key,
                    Code = nomes.Item1,
                    Name = nomes.Item2,
                    Kind = reference.Element.CategoryDisplayName ?? Resources.Strings.Ke(),
                    Owner = string.Join(Resources.Strings.hM(), itens.Select(x => x.system).Distinct()),
                    Location = Resources.Strings.anE(),
                    Remark = LookupName(group.Key),
                    Region = global::Catalog.UiText.FormatOption(valor, computeAllocations) + between_detection_and_elev
                });
            }
            return headers;
        }

        /// <summary>
        /// Merges account keys, position keys and owner ids of accepted items, drops zero and
        /// negative ids, and removes duplicates; with no data, the list is empty.
        /// </summary>
        public List<long>GetIdentifiers()
        {
            return data==null?new List<long>():data.accounts.Keys().Concat(data.positions.Values().Select(x=>x.key)).Concat(accepted.Select(Helpers.Instance.GetOwnerId)).Where(x=>x>0).Distinct().ToList();
        }

        /// <summary>
        /// Starts with the count and a resource text, then joins the names if there are any, adding
        /// an extra resource suffix when the count exceeds the names given, for example 5 with 3
        /// names. Null names behave as an empty sequence.
        /// </summary>
        public static string FormatList(int count, IEnumerable<string> names)
        {
            List<string>list=(names??Enumerable.Empty<string>()).ToList();
            return count.ToString()+Resources.Strings.ane()+(list.Count>0?Resources.Strings.eg()+string.Join(Resources.Strings.KG(),list)+(count>list.Count?Resources.Strings.WB():Resources.Strings.q()):Resources.Strings.q())+Resources.Strings.F();
        }

        /// <summary>
        /// Same layout as FormatList, with a different resource text after the count.
        /// </summary>
        public static string FormatNumberedList(int count,IEnumerable<string>names)
        {
            List<string>list=(names??Enumerable.Empty<string>()).ToList();
            return count.ToString()+Resources.Strings.anF()+(list.Count>0?Resources.Strings.eg()+string.Join(Resources.Strings.KG(),list)+(count>list.Count?Resources.Strings.WB():Resources.Strings.q()):Resources.Strings.q())+Resources.Strings.F();
        }

        /// <summary>
        /// Interleaves the three parts with resource text and inserts subject twice, once after
        /// first and once after second.
        /// </summary>
        public static string ComposeText(string subject,string first,string second,string third)
        {
            return Resources.Strings.anf()+first+Resources.Strings.anG()+subject+Resources.Strings.fa()+second+Resources.Strings.ang()+subject+Resources.Strings.anH()+third+Resources.Strings.anh();
        }
    }
}
