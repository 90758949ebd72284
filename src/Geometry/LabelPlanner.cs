/*
 * Groups a model's labelled panels into one bounding box per label. PlanLabels then builds a
 * ComponentList of findings: boxes cut off from the cluster grown from the largest box, boxes
 * outside a declared envelope, boxes wider or deeper than the largest box, overall spans far from
 * the declared sizes, and shown series anchored too far from any box. AutoAdjust loops through
 * ShapeBuilder.BuildModelCore and PlanLabels, shifting matching sectors' Minimums until a pass
 * moves nothing or 60 passes run. It then snaps far series anchors onto the nearest box and
 * returns messages for each sector's total offset and each snapped anchor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Charting;
using Resources;

namespace Geometry
{
    internal static class LabelPlanner
    {
        /// <summary>
        /// Gap allowed on every axis for two boxes to join the cluster; with 10, X ranges 0..100
        /// and 108..200 link, 0..100 and 111..200 do not.
        /// </summary>
        public const double ConnectionDistance = 10d;

        /// <summary>
        /// Cap on the middle term of the envelope tolerance, max(span*ShiftRatio, min(MaxShift,
        /// ShiftFraction*span)); span 400 gives max(40, min(50, 100)) = 50.
        /// </summary>
        public const double MaxShift = 50d;

        /// <summary>
        /// Lower bound of the envelope tolerance as a share of the span; span 1000 gives max(100,
        /// 50) = 100, so large envelopes tolerate more than MaxShift.
        /// </summary>
        public const double ShiftRatio = 0.1;

        /// <summary>
        /// Also sets the relative part of the span checks, max(MinSpanThreshold,
        /// value*ShiftFraction); a declared 800 allows a difference of 200.
        /// </summary>
        public const double ShiftFraction = 0.25;

        /// <summary>
        /// Floor of the span-difference threshold, so small declared or cluster spans still allow
        /// 100 units of difference.
        /// </summary>
        public const double MinSpanThreshold = 100d;

        /// <summary>
        /// Farthest a series anchor may sit from the nearest box; PlanLabels records anything
        /// beyond it and AutoAdjust snaps such anchors.
        /// </summary>
        public const double LabelDistanceLimit = 15d;

        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        /// <summary>
        /// Skips void, locked and unlabelled panels and merges labels case-insensitively, so "Door"
        /// and "door" form one candidate. Text comes from the first panel's Tag, falling back to
        /// the group key. Min and Max are per-axis extremes over the group, and the result is empty
        /// when no panel qualifies.
        /// </summary>
        private static List<Candidate> CollectCandidates(Model model)
        {
            List<Candidate> candidates = new List<Candidate>();
            foreach (IGrouping<string, Panel2> group in model.Panels
                         .Where(panel => !panel.IsVoid && !panel.IsLocked && panel.Label != null)
                         .GroupBy(panel => panel.Label, StringComparer.OrdinalIgnoreCase))
            {
                List<Panel2> panels = group.ToList();
                candidates.Add(new Candidate
                {
                    Name = group.Key,
                    Text = panels[0].Tag ?? group.Key,
                    Min = new Vector3(panels.Min(p => p.BoxMin.X), panels.Min(p => p.BoxMin.Y), panels.Min(p => p.BoxMin.Z)),
                    Max = new Vector3(panels.Max(p => p.BoxMax.X), panels.Max(p => p.BoxMax.Y), panels.Max(p => p.BoxMax.Z))
                });
            }

            return candidates;
        }

        /// <summary>
        /// True when two axis-aligned boxes overlap or lie within tolerance of each other on all
        /// three axes; touching counts, and the test is symmetric.
        /// </summary>
        private static bool AreNear(Candidate first, Candidate second, double tolerance)
        {
            return first.Min.X <= second.Max.X + tolerance && first.Max.X >= second.Min.X - tolerance && first.Min.Y <= second.Max.Y + tolerance && first.Max.Y >= second.Min.Y - tolerance && first.Min.Z <= second.Max.Z + tolerance && first.Max.Z >= second.Min.Z - tolerance;
        }

        /// <summary>
        /// Each axis gap is zero when the point lies within the box's range on that axis; point
        /// (0,0,0) and box (3,4,-1)..(5,6,1) give gaps 3, 4, 0 and distance 5.
        /// </summary>
        private static double DistanceToBox(Vector3 point, Vector3 min, Vector3 max)
        {
            double dx = Math.Max(0d, Math.Max(min.X - point.X, point.X - max.X));
            double dy = Math.Max(0d, Math.Max(min.Y - point.Y, point.Y - max.Y));
            double dz = Math.Max(0d, Math.Max(min.Z - point.Z, point.Z - max.Z));
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>
        /// Uses the invariant culture so the decimal separator in messages does not depend on the
        /// machine's culture.
        /// </summary>
        private static string Format(double value)
        {
            return value.ToString(Strings.i(), Invariant);
        }

        /// <summary>
        /// Needs plan.isLoaded, which PlanLabels sets only after the cluster search, and at least
        /// one declared setting. Otherwise it returns false with both outputs at zero. The envelope
        /// is centred on the cluster's X/Y centre. MinValue, MaxValue and StepSize replace the
        /// cluster's X, Y and Z extents where given. The bottom is min(0, cluster low Z), so the
        /// envelope never starts above zero. Example: cluster X 20..120 with MinValue 200 gives
        /// centre 70 and envelope X -30..170.
        /// </summary>
        private static bool TryGetDeclaredEnvelope(ChartSettings settings, ComponentList plan, out Vector3 envelopeMin, out Vector3 envelopeMax)
        {
            envelopeMin = envelopeMax = new Vector3(0d, 0d, 0d);
            if (!plan.isLoaded || !settings.MinValue.HasValue && !settings.MaxValue.HasValue && !settings.StepSize.HasValue)
            {
                return false;
            }

            Vector3 low = plan.tertiary;
            Vector3 high = plan.fallback;
            double centerX = (low.X + high.X) / 2d;
            double centerY = (low.Y + high.Y) / 2d;
            double width = settings.MinValue ?? high.X - low.X;
            double depth = settings.MaxValue ?? high.Y - low.Y;
            double height = settings.StepSize ?? high.Z - low.Z;
            double bottom = Math.Min(0d, low.Z);
            envelopeMin = new Vector3(centerX - width / 2d, centerY - depth / 2d, bottom);
            envelopeMax = new Vector3(centerX + width / 2d, centerY + depth / 2d, bottom + height);
            return true;
        }

        /// <summary>
        /// Returns an empty plan for null input or when no candidate exists. Otherwise it appends
        /// records in a fixed order: detached boxes, envelope breaches, oversize boxes, span
        /// mismatches, then far series. AutoAdjust reads the detached and envelope records by
        /// status and the cluster bounds from this plan.
        /// </summary>
        public static ComponentList PlanLabels(ChartSettings settings, Model model)
        {
            ComponentList plan = new ComponentList();
            if (settings == null || model == null)
            {
                return plan;
            }

            List<Candidate> candidates = CollectCandidates(model);
            if (candidates.Count == 0)
            {
                return plan;
            }

            plan.isDirty = true;
            // primary and secondary span every candidate; tertiary and fallback below span only
            // the connected cluster.
            plan.primary = new Vector3(candidates.Min(c => c.Min.X), candidates.Min(c => c.Min.Y), candidates.Min(c => c.Min.Z));
            plan.secondary = new Vector3(candidates.Max(c => c.Max.X), candidates.Max(c => c.Max.Y), candidates.Max(c => c.Max.Z));
            // OrderByDescending is stable, so among equal volumes the earliest candidate wins;
            // flat boxes have volume zero.
            Candidate largest = candidates.OrderByDescending(c => c.Volume()).First();
            plan.caption = largest.Name;
            // Breadth-first search from the largest box; Candidate does not override Equals, so
            // visited matches by reference. Each dequeued box scans every candidate, giving
            // quadratic work in the candidate count.
            HashSet<Candidate> visited = new HashSet<Candidate>
            {
                largest
            };
            Queue<Candidate> queue = new Queue<Candidate>();
            queue.Enqueue(largest);
            while (queue.Count > 0)
            {
                Candidate current = queue.Dequeue();
                foreach (Candidate neighbour in candidates)
                {
                    if (!visited.Contains(neighbour) && AreNear(current, neighbour, ConnectionDistance))
                    {
                        visited.Add(neighbour);
                        queue.Enqueue(neighbour);
                    }
                }
            }

            // Must be set before TryGetDeclaredEnvelope below, which refuses a plan without it.
            plan.isLoaded = true;
            plan.tertiary = new Vector3(visited.Min(c => c.Min.X), visited.Min(c => c.Min.Y), visited.Min(c => c.Min.Z));
            plan.fallback = new Vector3(visited.Max(c => c.Max.X), visited.Max(c => c.Max.Y), visited.Max(c => c.Max.Z));
            // Every box left out of the search is more than ConnectionDistance away from every
            // cluster member on some axis. Its recorded distance therefore exceeds 10. AutoAdjust
            // handles these records smallest distance first.
            foreach (Candidate detached in candidates.Where(c => !visited.Contains(c)))
            {
                double distance = double.MaxValue;
                foreach (Candidate member in visited)
                {
                    // Box-to-box gap per axis, zero where the ranges overlap, combined the same
                    // way as in DistanceToBox.
                    double dx = Math.Max(0d, Math.Max(member.Min.X - detached.Max.X, detached.Min.X - member.Max.X));
                    double dy = Math.Max(0d, Math.Max(member.Min.Y - detached.Max.Y, detached.Min.Y - member.Max.Y));
                    double dz = Math.Max(0d, Math.Max(member.Min.Z - detached.Max.Z, detached.Min.Z - member.Max.Z));
                    distance = Math.Min(distance, Math.Sqrt(dx * dx + dy * dy + dz * dz));
                }

                List<ComponentRecord> records = plan.items;
                records.Add(new ComponentRecord
                {
                    status = Strings.ClF(),
                    name = detached.Name,
                    size = distance,
                    identifier = Strings.RB() + detached.Text + Strings.Clf() + Format(distance) + Strings.BmX()
                });
            }

            Vector3 envelopeMin;
            Vector3 envelopeMax;
            if (TryGetDeclaredEnvelope(settings, plan, out envelopeMin, out envelopeMax))
            {
                Vector3 envelopeSize = envelopeMax - envelopeMin;
                // The caption box is skipped by name. A box more than 1 unit larger than the
                // envelope on any axis is skipped too, since no shift could fit it.
                foreach (Candidate candidate in candidates)
                {
                    if (!string.Equals(candidate.Name, plan.caption, StringComparison.OrdinalIgnoreCase))
                    {
                        Vector3 size = candidate.Max - candidate.Min;
                        if (!(size.X > envelopeSize.X + 1d) && !(size.Y > envelopeSize.Y + 1d) && !(size.Z > envelopeSize.Z + 1d))
                        {
                            Func<double, double> tolerance = span => Math.Max(span * ShiftRatio, Math.Min(MaxShift, ShiftFraction * span));
                            double toleranceX = tolerance(envelopeSize.X);
                            double toleranceY = tolerance(envelopeSize.Y);
                            double toleranceZ = tolerance(envelopeSize.Z);
                            // How far the box pokes past the envelope on each axis; with envelope
                            // X span 200 the tolerance is max(20, min(50, 50)) = 50, so sticking
                            // out 60 is recorded with size 60.
                            double outsideX = Math.Max(0d, Math.Max(envelopeMin.X - candidate.Min.X, candidate.Max.X - envelopeMax.X));
                            double outsideY = Math.Max(0d, Math.Max(envelopeMin.Y - candidate.Min.Y, candidate.Max.Y - envelopeMax.Y));
                            double outsideZ = Math.Max(0d, Math.Max(envelopeMin.Z - candidate.Min.Z, candidate.Max.Z - envelopeMax.Z));
                            if (outsideX > toleranceX || outsideY > toleranceY || outsideZ > toleranceZ)
                            {
                                List<ComponentRecord> records = plan.items;
                                records.Add(new ComponentRecord
                                {
                                    status = Strings.ClG(),
                                    name = candidate.Name,
                                    size = Math.Max(outsideX, Math.Max(outsideY, outsideZ)),
                                    identifier = Strings.RB() + candidate.Text + Strings.Clg() + Format(Math.Max(outsideX, Math.Max(outsideY, outsideZ))) + Strings.ClH()
                                });
                            }
                        }
                    }
                }
            }

            // Only X and Y are compared with the largest box. The margin is max(5, 10% of the
            // reference). When a size is declared, the box must also exceed it by its own such
            // margin. Example: largest width 300 needs more than 330; with MinValue 320 declared
            // it needs more than 352.
            Vector3 largestSize = largest.Max - largest.Min;
            foreach (Candidate candidate in candidates)
            {
                if (!ReferenceEquals(candidate, largest))
                {
                    Vector3 size = candidate.Max - candidate.Min;
                    List<string> overflows = new List<string>();
                    Action<string, double, double, double?> recordOverflow = (axis, value, reference, declared) =>
                    {
                        double margin = Math.Max(5d, reference * 0.1);
                        if (value > reference + margin && (!declared.HasValue || value > declared.Value + Math.Max(5d, declared.Value * 0.1)))
                        {
                            overflows.Add(axis + Strings.es() + Format(value) + Strings.CkI() + Format(reference));
                        }
                    };
                    recordOverflow(Strings.BNQ(), size.X, largestSize.X, settings.MinValue);
                    recordOverflow(Strings.BOk(), size.Y, largestSize.Y, settings.MaxValue);
                    if (overflows.Count > 0)
                    {
                        List<ComponentRecord> records = plan.items;
                        records.Add(new ComponentRecord
                        {
                            status = Strings.Clh(),
                            name = candidate.Name,
                            identifier = Strings.ClI() + candidate.Text + Strings.Cli() + largest.Text + Strings.ClJ() + string.Join(Strings.dr(), overflows) + Strings.Clj()
                        });
                    }
                }
            }

            // The span here covers all candidates. A declared value only counts when it is
            // positive, and only a difference above max(100, 25% of declared) is reported:
            // declared 800 flags an actual 1050 but not 950.
            Vector3 span = plan.secondary - plan.primary;
            List<string> messages = new List<string>();
            Action<string, double?, double> recordExcess = (axis, declared, actual) =>
            {
                if (declared.HasValue && declared.Value > 0d && Math.Abs(actual - declared.Value) > Math.Max(MinSpanThreshold, declared.Value * ShiftFraction))
                {
                    messages.Add(axis + Strings.es() + Format(declared.Value) + Strings.cG() + Format(actual) + Strings.IG());
                }
            };
            recordExcess(Strings.ClK(), settings.MinValue, span.X);
            recordExcess(Strings.Clk(), settings.MaxValue, span.Y);
            recordExcess(Strings.ClL(), settings.StepSize, span.Z);
            if (messages.Count > 0)
            {
                List<ComponentRecord> records = plan.items;
                records.Add(new ComponentRecord
                {
                    status = Strings.Cll(),
                    identifier = Strings.ClM() + string.Join(Strings.dr(), messages)
                });
            }
            else if (!settings.MinValue.HasValue && !settings.MaxValue.HasValue && !settings.StepSize.HasValue && candidates.Count > visited.Count)
            {
                Vector3 clusterSpan = plan.fallback - plan.tertiary;
                Func<double, double, bool> exceeds = (total, cluster) => total - cluster > Math.Max(MinSpanThreshold, cluster * ShiftFraction);
                if (exceeds(span.X, clusterSpan.X) || exceeds(span.Y, clusterSpan.Y) || exceeds(span.Z, clusterSpan.Z))
                {
                    List<ComponentRecord> records = plan.items;
                    records.Add(new ComponentRecord
                    {
                        status = Strings.Cll(),
                        identifier = string.Format(Invariant, Strings.Clm(), clusterSpan.X, clusterSpan.Y, clusterSpan.Z, span.X, span.Y, span.Z)
                    });
                }
            }

            // Candidates is non-empty by this point, so Min over it cannot throw. Bounds is read
            // as a point.
            foreach (SeriesConfig series in settings.Series.Where(s => s.IsShown))
            {
                Vector3 origin = Vector3.FromArray(series.Bounds);
                double nearest = candidates.Min(c => DistanceToBox(origin, c.Min, c.Max));
                if (nearest > LabelDistanceLimit)
                {
                    List<ComponentRecord> records = plan.items;
                    records.Add(new ComponentRecord
                    {
                        status = Strings.ClN(),
                        category = series.Title,
                        size = nearest,
                        identifier = Strings.aoh() + series.Title + Strings.Cln() + Format(nearest) + Strings.ClO()
                    });
                }
            }

            return plan;
        }

        /// <summary>
        /// Replaces Minimums with a new shifted array and reads indexes 0 to 2, so Minimums needs
        /// at least three entries.
        /// </summary>
        private static void ApplyOffset(SectorConfig sector, Vector3 offset)
        {
            sector.Minimums = new double[3]
            {
                sector.Minimums[0] + offset.X,
                sector.Minimums[1] + offset.Y,
                sector.Minimums[2] + offset.Z
            };
        }

        /// <summary>
        /// Returns the shift that moves range min..max to just touch the bound on the side where it
        /// lies, or zero if they overlap or touch. 150..170 against 0..100 gives -50, landing at
        /// 100..120; -40..-20 gives 20.
        /// </summary>
        private static double OutsideOffset(double min, double max, double boundMin, double boundMax)
        {
            if (!(min > boundMax))
            {
                if (!(max < boundMin))
                {
                    return 0d;
                }

                return boundMin - max;
            }

            return boundMax - min;
        }

        /// <summary>
        /// Returns the shift that brings the range fully inside the bound, or zero if it is already
        /// inside or wider than the bound. 90..130 within 0..100 gives -30.
        /// </summary>
        private static double ContainOffset(double min, double max, double boundMin, double boundMax)
        {
            if (!(max - min > boundMax - boundMin))
            {
                if (!(min < boundMin))
                {
                    if (!(max > boundMax))
                    {
                        return 0d;
                    }

                    return boundMax - max;
                }

                return boundMin - min;
            }

            return 0d;
        }

        /// <summary>
        /// Changes settings in place: sector Minimums move and far series Bounds are overwritten.
        /// Only open, non-void sectors without a Style take part, with the first sector per
        /// case-insensitive key kept. offsets sums every shift per sector key for the closing
        /// messages.
        /// </summary>
        private static List<string> AutoAdjust(ChartSettings settings)
        {
            List<string> messages = new List<string>();
            Dictionary<string, SectorConfig> sectors = settings.Sectors
                .Where(s => s.IsOpen && !s.IsVoid && s.Style == null)
                .GroupBy(s => s.Key, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            Dictionary<string, Vector3> offsets = new Dictionary<string, Vector3>(StringComparer.OrdinalIgnoreCase);
            // Each pass rebuilds the model from the current settings, so earlier shifts are seen;
            // the cap of 60 bounds the number of rebuilds even if every pass keeps moving
            // something.
            for (int attempt = 0; attempt < 60; attempt++)
            {
                Model model = ShapeBuilder.BuildModelCore(settings);
                ComponentList plan = PlanLabels(settings, model);
                Dictionary<string, Candidate> byName = CollectCandidates(model).ToDictionary(c => c.Name, StringComparer.OrdinalIgnoreCase);
                bool moved = false;
                // Detached records are tried nearest first. A record is skipped when no sector or
                // candidate shares its name.
                foreach (ComponentRecord record in plan.items.Where(r => r.status == Strings.ClF()).OrderBy(r => r.size))
                {
                    if (!sectors.TryGetValue(record.name, out var sector) || !byName.TryGetValue(record.name, out var target))
                    {
                        continue;
                    }

                    Vector3 clusterMin = plan.tertiary;
                    Vector3 clusterMax = plan.fallback;
                    double offsetX = OutsideOffset(target.Min.X, target.Max.X, clusterMin.X, clusterMax.X);
                    double offsetY = OutsideOffset(target.Min.Y, target.Max.Y, clusterMin.Y, clusterMax.Y);
                    double offsetZ = OutsideOffset(target.Min.Z, target.Max.Z, clusterMin.Z, clusterMax.Z);
                    // Counts the axes on which the box lies wholly beyond the cluster bounds.
                    int axes = ((Math.Abs(offsetX) > 0d) ? 1 : 0) + ((Math.Abs(offsetY) > 0d) ? 1 : 0) + ((Math.Abs(offsetZ) > 0d) ? 1 : 0);
                    Vector3 shift;
                    Vector3 previous;
                    // No such axis: the box sits inside the cluster's bounds yet is not connected.
                    // It looks for other boxes overlapping it in X and Y that are not named in
                    // plan.ItemNames(). The smallest Z shift that makes it touch one of them is
                    // kept. With none found, best stays at MaxValue and the record is skipped.
                    if (axes == 0)
                    {
                        double best = double.MaxValue;
                        Vector3 bestShift = new Vector3(0d, 0d, 0d);
                        foreach (Candidate other in byName.Values.Where(c => !string.Equals(c.Name, target.Name, StringComparison.OrdinalIgnoreCase) && !plan.ItemNames().Contains(c.Name)))
                        {
                            bool overlapX = target.Min.X <= other.Max.X && target.Max.X >= other.Min.X;
                            bool overlapY = target.Min.Y <= other.Max.Y && target.Max.Y >= other.Min.Y;
                            if (overlapX && overlapY)
                            {
                                double offset = OutsideOffset(target.Min.Z, target.Max.Z, other.Min.Z, other.Max.Z);
                                if (Math.Abs(offset) < Math.Abs(best))
                                {
                                    best = offset;
                                    bestShift = new Vector3(0d, 0d, offset);
                                }
                            }
                        }

                        if (best == double.MaxValue)
                        {
                            continue;
                        }

                        shift = bestShift;
                    }
                    else if (axes == 1)
                    {
                        shift = new Vector3(offsetX, offsetY, offsetZ);
                    }
                    else
                    {
                        if (!byName.TryGetValue(plan.caption, out var main))
                        {
                            main = null;
                        }

                        Vector3 boundMin = ((main != null) ? main.Min : clusterMin);
                        Vector3 boundMax = ((main != null) ? main.Max : clusterMax);
                        double containX = ContainOffset(target.Min.X, target.Max.X, boundMin.X, boundMax.X);
                        double containY = ContainOffset(target.Min.Y, target.Max.Y, boundMin.Y, boundMax.Y);
                        shift = new Vector3(containX, containY, OutsideOffset(target.Min.Z, target.Max.Z, boundMin.Z, boundMax.Z));
                    }

                    // Shifts below 0.01 are ignored, so near-zero moves, such as an already
                    // touching Z offset of 0, do not keep the loop running.
                    if (shift.Magnitude < 0.01)
                    {
                        continue;
                    }

                    ApplyOffset(sector, shift);
                    moved = true;
                    offsets[sector.Key] = offsets.TryGetValue(sector.Key, out previous) ? (previous + shift) : shift;
                    // Only one detached move per pass, because the plan and candidate boxes are
                    // stale once a sector moves.
                    break;
                }

                if (moved)
                {
                    continue;
                }

                // Envelope corrections run only in passes with no detached move, and they move
                // every listed sector in one pass, each pulled fully inside the envelope per axis.
                foreach (ComponentRecord record in plan.items.Where(r => r.status == Strings.ClG()))
                {
                    if (!sectors.TryGetValue(record.name, out var sector))
                    {
                        continue;
                    }

                    if (!byName.TryGetValue(record.name, out var candidate) || !TryGetDeclaredEnvelope(settings, plan, out var envelopeMin, out var envelopeMax))
                    {
                        continue;
                    }

                    Vector3 shift = new Vector3(ContainOffset(candidate.Min.X, candidate.Max.X, envelopeMin.X, envelopeMax.X), ContainOffset(candidate.Min.Y, candidate.Max.Y, envelopeMin.Y, envelopeMax.Y), ContainOffset(candidate.Min.Z, candidate.Max.Z, envelopeMin.Z, envelopeMax.Z));
                    if (!(shift.Magnitude < 0.01))
                    {
                        ApplyOffset(sector, shift);
                        moved = true;
                        Vector3 previous;
                        offsets[sector.Key] = offsets.TryGetValue(sector.Key, out previous) ? (previous + shift) : shift;
                    }
                }

                // Stops early when a pass changed nothing; otherwise the next pass rebuilds and
                // re-plans.
                if (!moved)
                {
                    break;
                }
            }

            // One message per sector with its summed offset, not one per move.
            foreach (KeyValuePair<string, Vector3> entry in offsets)
            {
                messages.Add(string.Format(Invariant, Strings.Clo(), sectors[entry.Key].Heading, entry.Value.X, entry.Value.Y, entry.Value.Z));
            }

            // A last rebuild gives the positions after all shifts, which the anchor snapping
            // measures against.
            List<Candidate> finalCandidates = CollectCandidates(ShapeBuilder.BuildModelCore(settings));
            if (finalCandidates.Count > 0)
            {
                // Only shown series without an Appearance are checked. OrderBy is stable, so ties
                // go to the earlier candidate.
                foreach (SeriesConfig series in settings.Series.Where(s => s.IsShown && s.Appearance == null))
                {
                    Vector3 anchor = Vector3.FromArray(series.Bounds);
                    Candidate nearest = finalCandidates.OrderBy(c => DistanceToBox(anchor, c.Min, c.Max)).First();
                    double distance = DistanceToBox(anchor, nearest.Min, nearest.Max);
                    if (!(distance <= LabelDistanceLimit))
                    {
                        // Snaps the anchor to the closest point of the nearest box, rounded to one
                        // decimal. Anchor (0,0,0) and box (20,-5,-5)..(40,5,5) are 20 apart,
                        // beyond 15, so the anchor becomes (20,0,0).
                        Vector3 clamped = new Vector3(Math.Max(nearest.Min.X, Math.Min(nearest.Max.X, anchor.X)), Math.Max(nearest.Min.Y, Math.Min(nearest.Max.Y, anchor.Y)), Math.Max(nearest.Min.Z, Math.Min(nearest.Max.Z, anchor.Z)));
                        series.Bounds = new double[3]
                        {
                            Math.Round(clamped.X, 1),
                            Math.Round(clamped.Y, 1),
                            Math.Round(clamped.Z, 1)
                        };
                        messages.Add(string.Format(Invariant, Strings.ClP(), series.Title, nearest.Text, distance, clamped.X, clamped.Y, clamped.Z));
                    }
                }
            }

            return messages;
        }

        /// <summary>
        /// One merged bounding box per label group, with the label as Name and the display text
        /// used in messages.
        /// </summary>
        private sealed class Candidate
        {
            public Vector3 Min;

            public Vector3 Max;

            public string Name = Strings.q();

            public string Text = Strings.q();

            /// <summary>
            /// Negative extents count as zero, so an inverted box never outranks a real one when
            /// the largest is chosen.
            /// </summary>
            public double Volume()
            {
                return Math.Max(0d, Max.X - Min.X) * Math.Max(0d, Max.Y - Min.Y) * Math.Max(0d, Max.Z - Min.Z);
            }
        }
    }
}
