/*
 * Writes the report's computed results into element parameters and recolors the active view.
 * ExecuteSync is the entry point. It gathers the kinds in play into analysisNotes, then opens a
 * converter transaction if there are groups and accepted entries. Inside it, BindSharedParameters
 * makes sure each parameter definition is bound to the needed categories, creating any missing
 * ones through a temporary shared-parameter file. ExecuteSync then writes per-account, per-extent
 * and per-position values through WriteParameter, clears stale results on elements outside this
 * run, and may call UpdateSummary to apply or reset color overrides. ComputeValue is a separate
 * per-element sizing step that caches its fitting-term lookup in cachedRows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;

namespace Calculator;

public sealed partial class ReportBuilder
{
    /// <summary>
    /// Appends progress lines to the given list and binding conflicts to conflictMessages.
    /// Definitions that already exist are bound or extended in the loop. Definitions that cannot be
    /// located are collected and created in one batch after the loop.
    /// </summary>
    private void BindSharedParameters(List<string> messages)
    {
        // Each entry holds the name, Guid string, mode and candidate categories. These are used
        // twice: to write the temporary file lines and to bind the newly created definitions.
        List<(string, string, string, List<global::Catalog.B>)> missing =
            new List<(string, string, string, List<global::Catalog.B>)>();
        foreach (NameParts definition in Definitions)
        {
            ExclusionFilter filter = new ExclusionFilter();
            string name = definition.ParameterName;
            // A definition with no tags of its own falls back to analysisNotes, the kinds gathered
            // at the start of ExecuteSync.
            List<global::Catalog.B> candidates =
                ResolveActors(((definition.tags != null) ? definition.tags : analysisNotes));
            global::Catalog.b component;
            string source;
            (global::Catalog.b, string) located =
                LocateTarget(name, definition.Guid);
            component = located.Item1;
            source = located.Item2;
            // Nothing is applied for a definition that cannot be located; it is only queued for
            // creation.
            if (component == null)
            {
                missing.Add((name, definition.Guid, definition.Mode, candidates));
                continue;
            }

            // GetRule returning null means the definition is not bound yet. The status is captured
            // before any change, so VerifyEntity is always given the state as it was before this
            // method touched the binding.
            filter.Exclusions = GetRule(component);
            (bool?, string) status = CheckStatus(component);
            if (filter.Exclusions == null)
            {
                // Unbound case: the definition is bound to every candidate with a new instance
                // binding, passing false as the third argument. The check afterwards re-reads the
                // binding and falls back to a freshly built one if GetRule still returns null.
                bool applied = TryApply(component, converter.CreateInstanceBinding(candidates), false);
                messages.Add(Resources.Strings.qI()
                    + name + Resources.Strings.qS() + source + Resources.Strings.alB() + FormatFlag(applied));
                VerifyEntity(component, GetRule(component) ?? converter.CreateInstanceBinding(candidates), name, messages, status);
                continue;
            }

            // An existing type binding is left untouched and only reported as a conflict.
            if (filter.Exclusions.IsTypeBinding)
            {
                conflictMessages.Add(Resources.Strings.qI() + name + Resources.Strings.alb());
                continue;
            }

            // These are the candidates that filter.IsNotExcluded accepts when checked against the
            // existing binding. They are the categories appended further down.
            List<global::Catalog.B> added =
                candidates.Where(filter.IsNotExcluded).ToList();

            // This check runs only for definitions without their own tags, and only when the
            // source equals that specific resource string. It looks for categories in the existing
            // binding whose ids are not among the candidates. Example: candidate ids {1,2} and
            // bound categories {1,3} give extra = [3]. The binding is then rebuilt for {1,2} only,
            // and the added step below is skipped.
            if (definition.tags == null && source == Resources.Strings.aLR())
            {
                SeenIdFilter seen = new SeenIdFilter
                {
                    SeenIds = new HashSet<long>(candidates.Select(Helpers.Instance.GetItemId))
                };
                List<global::Catalog.B> extra = filter.Exclusions.Categories.Where(seen.IsNotSeen).ToList();
                if (extra.Count > 0)
                {
                    TryApply(component, converter.CreateInstanceBinding(candidates), true);
                    VerifyEntity(component, GetRule(component), name, messages, status);
                    // The removed category names are sorted before they are reported and recorded
                    // in sectionGroups.
                    List<string> extraNames = global::Catalog.NumberFormatter.SortOrdinal(extra.Select(Helpers.Instance.GetItemName));
                    messages.Add(Resources.Strings.qI() + name + Resources.Strings.alC() +
                        string.Join(Resources.Strings.dr(), extraNames) + Resources.Strings.alc());
                    sectionGroups.Add((name, extraNames));
                    continue;
                }
            }

            // If added is empty, the binding is not re-applied, but it is still checked below.
            if (added.Count > 0)
            {
                foreach (global::Catalog.B candidate in added) filter.Exclusions.AddCategory(candidate);
                TryApply(component, filter.Exclusions, true);
                messages.Add(
                    Resources.Strings.qI() +
                    name + Resources.Strings.qS() + source +
                    Resources.Strings.alD() + string.Join(Resources.Strings.dr(), added.Select(Helpers.Instance.GetItemNameAlt))
                );
            }

            // The binding is re-read after the apply. filter.Exclusions, which now holds the
            // appended categories, is the fallback.
            VerifyEntity(component, GetRule(component) ?? filter.Exclusions, name, messages, status);
        }

        // Without missing definitions, the temporary file and the changes to
        // SharedParametersFilename are skipped entirely.
        if (missing.Count == 0) return;

        // A fixed header comes first. Each missing definition then adds one line built from its
        // Guid string, name and mode.
        List<string> lines = new List<string>
        {
            Resources.Strings.QZ(),
            Resources.Strings.Qz(),
            Resources.Strings.qA(),
            Resources.Strings.qa(),
            Resources.Strings.qB(),
            Resources.Strings.ald(),
            Resources.Strings.qC()
        };
        foreach ((string, string, string, List<global::Catalog.B>) entry in missing)
        {
            (string cat, string id, string mode, List<global::Catalog.B> peers) = entry;
            lines.Add(Resources.Strings.XU() + id +
                Resources.Strings.XV() + cat + Resources.Strings.XV() + mode + Resources.Strings.Xv());
        }

        // If reading the current path throws, previousPath stays null and the finally block leaves
        // the converter pointing at whatever it was set to.
        string previousPath = null;
        try
        {
            previousPath = converter.SharedParametersFilename;
        }
        catch
        {
        }

        string tempPath = CreateTempPath();

        try
        {
            // The file is written as UTF-8 with a byte-order mark. Every line, including the last,
            // is followed by the Kc separator.
            System.IO.File.WriteAllText(tempPath,
                string.Join(Resources.Strings.Kc(), lines) + Resources.Strings.Kc(), new UTF8Encoding(true));
            // The converter is switched to the temporary file so that GetSharedParametersFromFile
            // reads back the definitions just written.
            converter.SharedParametersFilename = tempPath;

            System.Collections.Generic.IList<global::Catalog.b> definitions = converter.GetSharedParametersFromFile();
            // A null result aborts the creation step. The finally block still restores the
            // previous path and deletes the file.
            if (definitions == null) throw new Exception(Resources.Strings.xb() + tempPath);

            // Keys are lowercased names, and a later duplicate name overwrites an earlier one.
            // Items whose Name throws are skipped silently.
            Dictionary<string, global::Catalog.b> byName = new Dictionary<string, global::Catalog.b>();
            foreach (global::Catalog.b item in definitions)
            {
                try
                {
                    byName[item.Name.ToLowerInvariant()] = item;
                }
                catch
                {
                }
            }

            foreach ((string, string, string, List<global::Catalog.B>) entry in missing)
            {
                (string cat, string id, string mode, List<global::Catalog.B> peers) = entry;
                // The lookup key is the entry's Guid string, lowercased, matched against those
                // lowercased names. An entry with no match is reported as a conflict and not
                // bound.
                if (!byName.TryGetValue(id.ToLowerInvariant(), out global::Catalog.b created) || created == null)
                {
                    conflictMessages.Add(Resources.Strings.qI() + cat + Resources.Strings.alE());
                    continue;
                }

                // The created definition is bound to the entry's own candidate list. The message
                // text depends on whether the mode equals wQ.
                bool applied = TryApply(created,
                    converter.CreateInstanceBinding(peers), false);
                messages.Add(Resources.Strings.qI() + cat + Resources.Strings.xc() +
                    (mode == Resources.Strings.wQ()
                        ? Resources.Strings.xD()
                        : Resources.Strings.RJ()) + Resources.Strings.ale() +
                    FormatFlag(applied));
                // Only a false first status item triggers the check; null does not. CheckStatus is
                // called again so VerifyEntity sees the state after binding.
                if (applied && CheckStatus(created).Item1 == false)
                {
                    VerifyEntity(created, GetRule(created), cat, messages, CheckStatus(created));
                }
            }
        }
        finally
        {
            // Each cleanup step swallows its own exceptions, so a failed restore or delete never
            // replaces an exception thrown by the try body.
            try
            {
                if (previousPath != null) converter.SharedParametersFilename = previousPath;
            }
            catch
            {
            }

            try
            {
                if (System.IO.File.Exists(tempPath)) System.IO.File.Delete(tempPath);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Looks the parameter up by Guid first and falls back to the definition's name.
    /// DefinitionsByKey[key] sits outside any try, so an unknown key throws to the caller instead
    /// of returning null.
    /// </summary>
    private global::Catalog.a FindParameter(Z element, string key)
    {
        NameParts definition = DefinitionsByKey[key];
        global::Catalog.a parameter = null;
        try
        {
            parameter = element.GetParameterByGuid(definition.Guid);
        }
        catch
        {
            parameter = null;
        }

        if (parameter == null)
        {
            try
            {
                parameter = element.LookupParameter(definition.ParameterName);
            }
            catch
            {
                parameter = null;
            }
        }

        return parameter;
    }

    /// <summary>
    /// Guid-only lookup with no name fallback. Any exception, including an unknown key, yields
    /// null.
    /// </summary>
    private global::Catalog.a FindParameterSafe(Z element, string key)
    {
        try
        {
            return element.GetParameterByGuid(DefinitionsByKey[key].Guid);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns true when the value was written or deliberately skipped. Returns false, and adds one
    /// to failureCounts under the parameter name, when the parameter is missing, read-only, of
    /// another storage type, or throws while being set.
    /// </summary>
    private bool WriteParameter(Z element, string key, object value)
    {
        // Non-null values for NameSetB keys are not written to excluded devices unless their id is
        // in excludedIds. This still counts as success. ExecuteSync clears those same parameters
        // on such devices.
        if (NameSetB.Contains(key) && value != null && IsExcludedDevice(element) && !excludedIds.Contains(GetKey(element)))
        {
            return true;
        }

        global::Catalog.a parameter = this.FindParameter(element, key);
        string name = DefinitionsByKey[key].ParameterName;
        // Failures are tallied by the definition's parameter name, not by the key that was passed
        // in.
        if (parameter == null || parameter.IsReadOnly)
        {
            failureCounts.Set(name, failureCounts.GetValueOrDefault(name, 0) + 1);
            return false;
        }

        try
        {
            string storage = parameter.StorageTypeName;
            // A null value means clear. A parameter with no value, or an empty string value, is
            // left as is. An editable one is cleared; otherwise a string parameter is set to q().
            // Every path here returns true, even when the clear throws.
            if (value == null)
            {
                try
                {
                    if (!parameter.HasValue || (storage == Resources.Strings.alF() && string.IsNullOrEmpty(parameter.AsString()))) return true;
                    if (parameter.CanEdit)
                    {
                        parameter.ClearValue();
                    }
                    else if (storage == Resources.Strings.alF()) parameter.SetValue(Resources.Strings.q());
                }
                catch
                {
                }

                return true;
            }

            if (storage == Resources.Strings.alF())
            {
                // A string value is stored unchanged. Any other value must be a boxed double: the
                // cast throws for other types and the outer catch counts a failure. The formatted
                // text has '.' replaced by ',', so 1.250 is stored as 1,250.
                parameter.SetValue(value as string ?? global::Catalog.NumberFormatter.ToExactDecimalString((double)value, 3).Replace('.', ','));
            }
            else if (storage == Resources.Strings.alf())
            {
                string unit = GetTypeLower(parameter);
                // Text is parsed with ParseNullableDouble. A null parse raises FormatException,
                // which the outer catch turns into a counted failure.
                double number = ((!(value is string text))
                    ? ((double)value)
                    : ((double?)global::Catalog.NumberFormatter.ParseNullableDouble(text)) ??
                    throw new FormatException(Resources.Strings.alG()));
                // When the parameter's unit text contains alg(), the number is divided by 0.3048
                // before it is stored, so 3.048 is written as 10.0.
                if (unit.Contains(Resources.Strings.alg()))
                    parameter.SetValue(number / 0.3048);
                else
                    parameter.SetValue(number);
            }
            else
            {
                // Storage types other than the two handled above are not written.
                failureCounts.Set(name, failureCounts.GetValueOrDefault(name, 0) + 1);
                return false;
            }

            return true;
        }
        catch
        {
            failureCounts.Set(name, failureCounts.GetValueOrDefault(name, 0) + 1);
            return false;
        }
    }

    private static double RoundThree(double value)
    {
        return global::Catalog.NumberFormatter.RoundToDigits(value, 3);
    }

    /// <summary>
    /// Returns the converter's active view, or null if fetching it throws.
    /// </summary>
    private global::Catalog.c OpenModel()
    {
        try
        {
            return converter.GetActiveView();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns null when the view can take overrides; otherwise returns the message for the first
    /// failing check. The order is: null view, template, name in KeyNameSet, overrides not allowed.
    /// If IsTemplate or AllowsGraphicsOverrides throws, that check counts as passed.
    /// </summary>
    private static string ValidateModel(global::Catalog.c model)
    {
        if (model == null) return Resources.Strings.alH();
        try
        {
            if (model.IsTemplate) return Resources.Strings.alh();
        }
        catch
        {
        }

        string name;
        try
        {
            name = model.Name ?? Resources.Strings.q();
        }
        catch
        {
            name = Resources.Strings.q();
        }

        if (KeyNameSet.Contains(name)) return Resources.Strings.alI() + name + Resources.Strings.ali();
        try
        {
            if (!model.AllowsGraphicsOverrides()) return Resources.Strings.alJ();
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// Joins the first three entries of the element's projection line color in the view with LY().
    /// Callers match the result against ColorValueSet. Returns null if there is no color or the
    /// call throws.
    /// </summary>
    private static string FormatCoordinates(global::Catalog.c model, long id)
    {
        try
        {
            int[] color = model.GetProjectionLineColor(id);
            if (color != null)
                return color[0] + Resources.Strings.LY() + color[1] + Resources.Strings.LY() + color[2];
        }
        catch
        {
        }

        return null;
    }

    private static double ReadLength(Account account)
    {
        return RoundThree(account.E);
    }

    /// <summary>
    /// Builds the elements to color, keyed by id. The first pass takes alj accounts whose element
    /// kind is in NameSetC and flags them true. The second takes alk accounts in NameSetD that are
    /// not excluded and flags them false. An account's kind matches at most one pass. The category
    /// is alK() for ids present in data.buckets; otherwise it comes from ClassifyVelocity of the
    /// rounded length.
    /// </summary>
    private global::Catalog.OrderedDictionary<long, (Z, string, bool)> CollectTargets()
    {
        global::Catalog.OrderedDictionary<long, (Z, string, bool)> targets = new global::Catalog.OrderedDictionary<long, (Z, string, bool)>();
        foreach (KeyValuePair<long, Account> entry in data.accounts)
        {
            Account account = entry.Value;
            if (account.kind == Resources.Strings.alj() && NameSetC.Contains(GetKind(account.Element)))
            {
                targets.Set(entry.Key, (account.Element,
                    data.buckets.ContainsKey(entry.Key) ? Resources.Strings.alK() : this.ClassifyVelocity(ReadLength(account)),
                    true));
            }
        }

        foreach (KeyValuePair<long, Account> entry in data.accounts)
        {
            Account account = entry.Value;
            if (account.kind != Resources.Strings.alk() || !NameSetD.Contains(GetKind(account.Element)) ||
                IsExcludedCached(account.Element)) continue;
            targets.Set(entry.Key,
                data.buckets.ContainsKey(entry.Key)
                    ? (account.Element, Resources.Strings.alK(), false)
                    : (account.Element, this.ClassifyVelocity(ReadLength(account)),
                        false));
        }

        return targets;
    }

    /// <summary>
    /// Fills flowSpec. The locale is the view type name, alL() when that name is null, and q() when
    /// there is no view or reading it throws. A validation message stops the method before
    /// Completed is set.
    /// </summary>
    private void UpdateSummary()
    {
        global::Catalog.c model = this.OpenModel();
        try
        {
            flowSpec.locale = model == null ? Resources.Strings.q() : model.ViewTypeName ?? Resources.Strings.alL();
        }
        catch
        {
            flowSpec.locale = Resources.Strings.q();
        }

        flowSpec.errorText = ValidateModel(model);
        if (!string.IsNullOrEmpty(flowSpec.errorText)) return;

        // DefaultCategory is appended to Categories. ToDictionary throws on a repeated group name.
        List<(string, string, int[])> categories = Categories.Concat
                (new[]
                {
                    DefaultCategory
                })
            .ToList();
        Dictionary<string, int[]> colorByCategory = categories.ToDictionary(Helpers.Instance.GroupName,
            Helpers.Instance.GroupFirstId);

        long? templateId = null;
        try
        {
            templateId = converter.GetSolidFillPatternId();
        }
        catch
        {
            templateId = null;
        }

        // HasReference records whether a solid fill pattern id was found. A null id is still
        // passed to SetOverrides below.
        flowSpec.HasReference = templateId.HasValue;

        global::Catalog.OrderedDictionary<long, (Z, string, bool)> targets = CollectTargets();

        // Every category starts at zero in both tallies, so the later Get calls find an entry for
        // each known category.
        foreach ((string, string, int[]) category in categories)
        {
            flowSpec.counts.Set(category.Item1, 0);
            flowSpec.seenCounts.Set(category.Item1, 0);
        }

        // First pass: elements of the scanned kinds that are not targets have their overrides
        // reset, but only if their current color is one in ColorValueSet. visited stops an element
        // returned for several kinds from being handled twice. NameSetC elements missing from
        // targets are counted as unmatched.
        HashSet<long> visited = new HashSet<long>();
        foreach (string kind in NameSetC.Concat
                     (NameSetD))
        {
            foreach (Z element in this.FindSources(kind))
            {
                long id = GetKey(element);
                if (visited.Contains(id)) continue;
                visited.Add(id);
                if (NameSetC.Contains(kind) && !targets.ContainsKey(id)) flowSpec.UnmatchedCount++;
                if (targets.ContainsKey(id)) continue;

                string color = FormatCoordinates(model, id);
                if (color == null || !ColorValueSet.Contains(color)) continue;
                try
                {
                    model.ResetOverrides(id);
                    flowSpec.appliedCount += 1;
                }
                catch
                {
                    flowSpec.failedCount += 1;
                }
            }
        }

        // Second pass: targets flagged false get the same color-matched reset. Targets flagged
        // true get the category color and pattern. A category missing from colorByCategory throws
        // inside the try and counts as failed.
        foreach (KeyValuePair<long, (Z, string, bool)> target in targets)
        {
            if (!target.Value.Item3)
            {
                try
                {
                    string color = FormatCoordinates(model, target.Key);
                    if (color != null && ColorValueSet.Contains(color))
                    {
                        model.ResetOverrides(target.Key);
                        flowSpec.appliedCount += 1;
                    }
                }
                catch
                {
                    flowSpec.failedCount += 1;
                }

                continue;
            }

            try
            {
                model.SetOverrides(GetKey(target.Value.Item1),
                    colorByCategory[target.Value.Item2], templateId);
                global::Catalog.OrderedDictionary<string, int> tally =
                    target.Value.Item3 ? flowSpec.counts : flowSpec.seenCounts;
                tally.Set(target.Value.Item2,
                    tally.Get(target.Value.Item2) + 1);
            }
            catch
            {
                flowSpec.failedCount += 1;
            }
        }

        flowSpec.Completed = true;
    }

    /// <summary>
    /// The work before the early return always runs. It refreshes analysisNotes, hostItems and
    /// aliasPairs even when nothing is written.
    /// </summary>
    private void ExecuteSync()
    {
        // analysisNotes starts with PairNameSetA plus yI(). Each distinct non-empty kind of the
        // accepted owners and of the extent entries passing ContainsKey is then added. The source
        // is copied into a list before the loop.
        analysisNotes = new List<string>(PairNameSetA) { Resources.Strings.yI() };
        foreach (Z element in accepted.Select(Helpers.Instance.GetOwner).Concat
                     (data.extents.Keys().Where(ContainsKey).Select(GetEntry)).ToList())
        {
            string kind = GetKind(element);
            if (!string.IsNullOrEmpty(kind) && !analysisNotes.Contains(kind)) analysisNotes.Add(kind);
        }

        try
        {
            hostItems = converter.GetAvailableGroupTypes() ?? new List<object>();
        }
        catch
        {
            hostItems = new List<object>();
        }

        // An alias pair is recorded only when its target can be located. Lookup failures skip the
        // alias.
        foreach ((string, string, string) alias in TripleTupleSet)
        {
            try
            {
                if (this.LocateTarget(alias.Item1, alias.Item2).Item1 != null)
                    aliasPairs.Add((alias.Item1, alias.Item3));
            }
            catch
            {
            }
        }

        if (!hasGroups || accepted.Count <= 0) return;

        // All writes happen inside this transaction. The finally block calls converter.NoOp
        // whether or not the body throws.
        this.converter.StartTransaction();
        try
        {
            // Binding runs before any writes, so parameters created here are available to
            // FindParameter. A failed Regenerate is ignored.
            BindSharedParameters(limitNotes);
            try
            {
                converter.Regenerate();
            }
            catch
            {
            }

            foreach (KeyValuePair<long, Account> entry in data.accounts)
            {
                Account account = entry.Value;
                Z element = account.Element;
                // The label is alM() for kind all(), otherwise the account's system. After alm()
                // comes the first name of the owner of the accepted entry at sourceIndex.
                string label = ((account.kind == Resources.Strings.all())
                                ? Resources.Strings.alM()
                                : account.system) + Resources.Strings.alm() +
                            GetNames(accepted[account.sourceIndex].owner).Item1;
                // The length is written for alj or alk accounts whose element kind is in
                // MergedNameSet, or for any element that already has the parameter.
                if (((account.kind == Resources.Strings.alj() || account.kind == Resources.Strings.alk()) &&
                     MergedNameSet.Contains(
                         GetKind(element))) || FindParameter(element, Resources.Strings.aLc()) != null)
                {
                    WriteParameter(element, Resources.Strings.aLc(), ReadLength(account));
                }

                // Every account except kind Io gets this value rounded to four digits. Io accounts
                // get it only if the parameter exists.
                if (account.kind != Resources.Strings.Io() || FindParameter(element, Resources.Strings.aLE()) != null)
                {
                    WriteParameter(element, Resources.Strings.aLE(), global::Catalog.NumberFormatter.RoundToDigits(account.d, 4));
                }

                WriteParameter(element, Resources.Strings.aLO(), account.status);
                WriteParameter(element, Resources.Strings.aLp(), label);
                // Only alj accounts carry segment values. These are rounded to 3, 3, 5 and 2
                // digits.
                if (account.kind == Resources.Strings.alj())
                {
                    ApproachParameters approach = account.segment;
                    WriteParameter(element, Resources.Strings.aLf(), RoundThree(approach.designFlow));
                    WriteParameter(element, Resources.Strings.aLI(), RoundThree(approach.velocity));
                    WriteParameter(element, Resources.Strings.aLj(), global::Catalog.NumberFormatter.RoundToDigits(approach.unitHeadLoss, 5));
                    WriteParameter(element, Resources.Strings.akh(), global::Catalog.NumberFormatter.RoundToDigits(approach.accumulatedFlow, 2));
                }

                branchCount++;
            }

            Dictionary<long, Z> owners = new Dictionary<long, Z>();
            foreach (Index index in accepted)
            {
                owners[GetKey(index.owner)] = index.owner;
            }

            // Each extent is written to the account's element when the id is an account, otherwise
            // to the accepted owner with that id, and is skipped when neither exists. It uses the
            // same akh and aLf keys as the segment values, so for an alj account the extent values
            // replace those just written.
            foreach (KeyValuePair<long, (double, double, string)> segment in data.extents)
            {
                long id = segment.Key;
                (double, double, string) values = segment.Value;
                Z target;
                if (data.accounts.ContainsKey(id))
                {
                    target = data.accounts.Get(id).Element;
                }
                else
                {
                    owners.TryGetValue(id, out var owner);
                    target = owner;
                }

                if (target != null)
                {
                    WriteParameter(target, Resources.Strings.akh(), global::Catalog.NumberFormatter.RoundToDigits(values.Item1, 2));
                    WriteParameter(target, Resources.Strings.aLf(), RoundThree(values.Item2));
                }
            }

            // Positions are grouped by element id, then by position label, so each element is
            // written once with all its labels.
            global::Catalog.OrderedDictionary<long, global::Catalog.OrderedDictionary<string, Edge2>> grouped =
                new global::Catalog.OrderedDictionary<long, global::Catalog.OrderedDictionary<string, Edge2>>();
            foreach (KeyValuePair<(long, string), Edge2> position in data.positions)
            {
                grouped.GetOrAdd(position.Key.Item1, new global::Catalog.OrderedDictionary<string, Edge2>()).Set(position.Key.Item2,
                    position.Value);
            }

            string[] keys =
                [Resources.Strings.Ij(), Resources.Strings.akx(), Resources.Strings.akw()];
            foreach (KeyValuePair<long, global::Catalog.OrderedDictionary<string, Edge2>> group in grouped)
            {
                LookupFilter lookup = new LookupFilter
                {
                    Lookup = group.Value
                };
                // The element comes from the group's first entry.
                Z element = lookup.Lookup.Values().First().Element;
                // The minimum is taken over the Ij and akx entries present. For example, 2.4 and
                // 1.9 give 1.9. With neither present, null is passed and the parameter is cleared.
                List<double> distances = new[] { Resources.Strings.Ij(), Resources.Strings.akx() }
                    .Where(lookup.HasLookup).Select(lookup.LookupDistance)
                    .ToList();
                WriteParameter(element, Resources.Strings.aLL(), distances.Count > 0 ? RoundThree(distances.Min()) : null);
                WriteParameter(element, Resources.Strings.aLm(),
                    lookup.Lookup.ContainsKey(Resources.Strings.akw()) ? RoundThree(lookup.Lookup.Get(Resources.Strings.akw()).Pressure) : null);
                WriteParameter(element, Resources.Strings.aLO(), string.Join(Resources.Strings.Jy(), keys.Where(lookup.HasLookupAlt).Select(lookup.LookupStatusText)));
                WriteParameter(element, Resources.Strings.aLp(), string.Join(Resources.Strings.EL(), keys.Where(lookup.HasLookupThird)));
                branchCount++;
            }

            // Counts excluded devices among the DefaultTags kinds, other than those in
            // excludedIds, that had at least one NameSetB parameter cleared. The lookup is
            // Guid-only, and each device is handled once.
            pumpCount = 0;
            HashSet<long> handled = new HashSet<long>();
            foreach (string kind in DefaultTags)
            {
                foreach (Z element in this.FindSources(kind))
                {
                    long id = GetKey(element);
                    if (handled.Contains(id) || excludedIds.Contains(id) || !IsExcludedDevice(element)) continue;
                    handled.Add(id);
                    bool cleared = false;
                    foreach (string key in NameSetB)
                    {
                        global::Catalog.a parameter = this.FindParameterSafe(element, key);
                        try
                        {
                            if (parameter != null && parameter.HasValue && !parameter.IsReadOnly &&
                                parameter.CanEdit)
                            {
                                parameter.ClearValue();
                                cleared = true;
                            }
                        }
                        catch
                        {
                        }
                    }

                    pumpCount += cleared ? 1 : 0;
                }
            }

            // Cleanup pass for elements of these kinds not written in this run: not an account,
            // not grouped, not in excludedIds. An element is reset only if it already has a
            // non-empty status or its id is in forcedIds.
            string[] checkParams = [..PairNameSetA, ..TripleNameSet, ..DefaultTags];
            foreach (string kind in checkParams)
            {
                foreach (Z element in this.FindSources(kind))
                {
                    long id = GetKey(element);
                    if (data.accounts.ContainsKey(id) || grouped.ContainsKey(id) || excludedIds.Contains(id)) continue;
                    global::Catalog.a statusParameter = this.FindParameter(element, Resources.Strings.aLO());
                    bool hasStatus;
                    try
                    {
                        hasStatus = statusParameter != null && !string.IsNullOrEmpty(statusParameter.AsString());
                    }
                    catch
                    {
                        hasStatus = false;
                    }

                    if (!hasStatus && !forcedIds.Contains(id)) continue;
                    string[] vRestantes =
                    [
                        Resources.Strings.aLc(), Resources.Strings.aLE(), Resources.Strings.aLf(), Resources.Strings.aLI(), Resources.Strings.aLj(),
                        Resources.Strings.akh(), Resources.Strings.aLL(), Resources.Strings.aLm(), Resources.Strings.aLp()
                    ];
                    foreach (string key in vRestantes)
                    {
                        bool isInt = NameSetB.Contains(key);
                        // NameSetB keys are found by Guid only; the others also fall back to the
                        // name. A null write clears the value, and WriteParameter's device skip
                        // does not apply to null values.
                        global::Catalog.a p = isInt ? this.FindParameterSafe(element, key) : this.FindParameter(element, key);
                        if (p != null)
                        {
                            WriteParameter(element, key, (object)null);
                        }
                    }

                    // The status is rewritten instead of cleared, with aln() for excluded devices
                    // and alN() otherwise.
                    WriteParameter(element, Resources.Strings.aLO(), IsExcludedDevice(element)
                        ? Resources.Strings.aln()
                        : Resources.Strings.alN());
                    clearedCount++;
                }
            }

            // The summary runs only when hasSeparator is set. If it throws, the message is stored
            // in flowSpec.errorText and the transaction body still completes.
            if (hasSeparator)
            {
                this.ReportProgress(Resources.Strings.alO(), 85);
                try
                {
                    UpdateSummary();
                }
                catch (Exception ex)
                {
                    flowSpec.errorText = Resources.Strings.alo() + ex.Message;
                }
            }
        }
        finally
        {
            converter.NoOp();
        }
    }

    /// <summary>
    /// Returns a value, a description and a reason. The reason is non-null only when no value could
    /// be found. The fitting term is resolved once per element id and cached with its notes. The
    /// notes are copied on each call so that ResolveSegmentSize cannot change the cached list.
    /// </summary>
    private (double, string, string) ComputeValue(Z element, global::Catalog.A first, global::Catalog.A second)
    {
        long id = GetKey(element);
        if (!cachedRows.ContainsKey(id))
        {
            List<string> notes = new List<string>();
            bool isMain = GetKind(element) == Resources.Strings.yF();
            (string, string) filtered = this.ResolveFittingTerm(element, isMain, notes);
            cachedRows[id] = (filtered.Item1, filtered.Item2, notes);
        }

        (string, string, List<string>) row = cachedRows[id];
        string term = row.Item1;
        string reason = row.Item2;
        List<string> rowNotes = new List<string>(row.Item3);
        double? reading = null;
        string readingSource = null;
        if (allowFallback)
        {
            (double?, string) found = this.FindReading(element, [pipeMaterial]);
            reading = found.Item1;
            readingSource = found.Item2;
            // Only a non-null reading of zero or less matches this pattern, so non-positive
            // readings are treated as absent.
            if (reading is <= 0)
            {
                reading = null;
            }
        }

        bool wasGeneric = term == Resources.Strings.alP();
        // The generic term is replaced. With isEnabled it becomes Tp, and the id goes into
        // missingIds if there is no reading and the alignment is not Tp. Without isEnabled it
        // becomes the classified alignment.
        if (term == Resources.Strings.alP())
        {
            if (isEnabled)
            {
                if (!reading.HasValue && ClassifyAlignment(element, first, second) != Resources.Strings.Tp())
                {
                    missingIds.Add(id);
                }

                term = Resources.Strings.Tp();
            }
            else
            {
                term = ClassifyAlignment(element, first, second);
            }
        }

        if (reading.HasValue)
        {
            double value = reading.Value;
            // A reading with no term is used as is and counted under aku.
            if (term == null)
            {
                diameterById.Set(id, BuildDescription(element) + Resources.Strings.sM() +
                          FormatValue(value, 2) + Resources.Strings.alp());
                counters[Resources.Strings.aku()]++;
                return (value, Resources.Strings.alQ() + readingSource + Resources.Strings.alq(), null);
            }

            double? computed = this.ResolveSegmentSize(element, term, []).Item1;
            // A mismatch above 0.05 is reported once per id and term through reportedKeys.
            // Example: reading 1.00 and computed 1.10 differ by 0.10, so one label is added.
            if (computed.HasValue && Math.Abs(computed.Value - value) > 0.05)
            {
                HashSet<string> seenKeys =
                    reportedKeys;
                long key = id;
                string reportKey = key.ToString() + Resources.Strings.RT() + term;
                if (!seenKeys.Contains(reportKey))
                {
                    reportedKeys.Add(string.Concat(id.ToString(), Resources.Strings.RT(), term));
                    pendingLabels.Add(BuildDescription(element) + Resources.Strings.alR() + FormatValue(value, 2) + Resources.Strings.alr() + FormatValue(computed.Value, 2) +
                            Resources.Strings.HR() + TermLabelMap[term] + Resources.Strings.alS());
                }
            }

            diameterById.Set(id, BuildDescription(element) + Resources.Strings.sM() + FormatValue(value, 2) + Resources.Strings.HR() +
                      TermLabelMap[term] + Resources.Strings.als() + (computed.HasValue
                          ? FormatValue(computed.Value, 2)
                          : Resources.Strings.pw()) + Resources.Strings.cg());
            // The aku counter goes up unless the term was specific and the computed size equals
            // the reading to within 1e-9.
            if (wasGeneric || !computed.HasValue || Math.Abs(computed.Value - value) > 1E-09)
            {
                counters[Resources.Strings.aku()]++;
            }

            return (value, TermLabelMap[term] + Resources.Strings.jo() + FormatValue(value, 2) + Resources.Strings.alT() + readingSource + Resources.Strings.dt(),
                null);
        }

        // Without a reading or a term, the cached reason is returned with a zero value.
        if (term == null)
        {
            return (0.0, null, reason);
        }

        (double?, string, string) resolved = this.ResolveSegmentSize(element, term, rowNotes);
        if (!resolved.Item1.HasValue)
        {
            return (0.0, null, resolved.Item3);
        }

        // For an SC term under isEnabled, the id goes into skipIds when the children's scaled
        // values differ. For example, [2.0, 3.0] is added and [2.0, 2.0] is not.
        if (isEnabled && term == Resources.Strings.SC())
        {
            List<double> childValues = GetFilteredChildren(element).Select(TryGetScaledValue)
                .Where(Helpers.Instance.HasValue)
                .Select(Helpers.Instance.GetValue).ToList();
            if (((IEnumerable<double>)childValues).Min() != childValues.Max())
            {
                skipIds.Add(id);
            }
        }

        return (resolved.Item1.Value, resolved.Item2, null);
    }
}
