/*
 * Turns free text into a LabelInfo and turns an EvaluationContext into ChartSettings for the
 * matching catalog component. Parse normalizes the text and tries a chain of resolvers, then a
 * fixed cascade of substring and regex tests, to pick a component name. It then derives scales,
 * code, category and title, drops any value the component does not allow, and hands the label to
 * further helper methods. Evaluate keeps its state in a Reporter (Market is the context, Filter is
 * the settings being built, Exclusions and Keys feed later filters). It coerces the inputs, fills
 * in missing variables, builds the settings through the component's Resolver, and then runs a
 * fixed sequence of helpers.
 */
using Catalog;
using Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Strings = Resources.Strings;

namespace Charting;

internal static partial class ShapeBuilder2
{
    public static LabelInfo Parse(string text)
    {
        // Padding both ends with the same separator that replaces Strings.S() means a token at the
        // very start or end is bounded the same way as one in the middle. A null text is treated
        // as Strings.q() before Codec.normalizarPadraoNomenclatura runs.
        string normalized = Strings.es() + Codec.normalizarPadraoNomenclatura(text ?? Strings.q()).Replace(Strings.S(), Strings.es()) + Strings.es();
        // The ?? chain makes the order a priority list: the first resolver that returns a non-null
        // name wins, and later resolvers are not called. The fallback cascade below runs only when
        // every resolver returns null.
        string name = ResolveMatchingName(normalized) ?? ClassifyText(normalized) ?? ResolvePattern(normalized) ?? DetectKeyword(normalized) ?? MatchCategory(normalized) ?? ClassifyPattern(normalized) ?? ExtractPattern(normalized) ?? ResolveAlias(normalized);
        if (name == null)
        {
            // Branches are tried top to bottom and only the first hit assigns a name, so a text
            // matching several tests takes the earliest one.
            if (normalized.Contains(Strings.Zs()) || normalized.Contains(Strings.CfA()) || normalized.Contains(Strings.Cfa()) || normalized.Contains(Strings.CfB()) || normalized.Contains(Strings.Cfb()))
            {
                name = Strings.bzX();
            }
            else if (normalized.Contains(Strings.Zu()) || normalized.Contains(Strings.CfC()) || normalized.Contains(Strings.Cfc()) || normalized.Contains(Strings.CfD()))
            {
                name = Strings.bzx();
            }
            else if (normalized.Contains(Strings.Tx()) && normalized.Contains(Strings.Cfd()))
            {
                name = Strings.bAV();
            }
            else if (normalized.Contains(Strings.CfE()) || normalized.Contains(Strings.Cfe()) || normalized.Contains(Strings.Zt()) || normalized.Contains(Strings.CfF()) || normalized.Contains(Strings.Cff()))
            {
                name = Strings.bAS();
            }
            else if (Regex.IsMatch(normalized, Strings.CfG()))
            {
                name = Strings.bkQ();
            }
            else if (Regex.IsMatch(normalized, Strings.Cfg()))
            {
                name = Strings.bLB();
            }
            else if (Regex.IsMatch(normalized, Strings.CfH()) && Regex.IsMatch(normalized, Strings.Cfh()))
            {
                name = Strings.bkV();
            }
            else if (Regex.IsMatch(normalized, Strings.CfI()))
            {
                name = Strings.blY();
            }
            else if (Regex.IsMatch(normalized, Strings.Cfi()))
            {
                name = Strings.CbG();
            }
            else if (Regex.IsMatch(normalized, Strings.CfJ()))
            {
                name = Strings.Cbf();
            }
            else if (Regex.IsMatch(normalized, Strings.Cfj()))
            {
                name = Strings.bet();
            }
            else if (Regex.IsMatch(normalized, Strings.CfK()))
            {
                name = Strings.beU();
            }
            else if (Regex.IsMatch(normalized, Strings.Cfk()))
            {
                name = Strings.BqU();
            }
            else if (Regex.IsMatch(normalized, Strings.CfL()))
            {
                name = Strings.bDO();
            }
            else if (Regex.IsMatch(normalized, Strings.Cfl()) && FindItemByName(Strings.bKe()) != null)
            {
                name = Strings.bKe();
            }
            else if (Regex.IsMatch(normalized, Strings.CfM()))
            {
                name = Strings.Sc();
            }
            else if (Regex.IsMatch(normalized, Strings.Cfm()))
            {
                name = Strings.ZO();
            }
            else if (Regex.IsMatch(normalized, Strings.CfN()))
            {
                name = Strings.Zr();
            }
            else if (Regex.IsMatch(normalized, Strings.Cfn()))
            {
                name = Strings.rW();
            }
            else if (Regex.IsMatch(normalized, Strings.CfO()))
            {
                // One pattern covers two names, and a second regex decides between them.
                name = Regex.IsMatch(normalized, Strings.Cfo()) ? Strings.bDt() : Strings.bDT();
            }
            else if (Regex.IsMatch(normalized, Strings.CfP()))
            {
                name = Strings.bDs();
            }
            else if (Regex.IsMatch(normalized, Strings.Cfp()))
            {
                name = Strings.bDR();
            }
            else if (Regex.IsMatch(normalized, Strings.CfQ()))
            {
                name = Strings.ZL();
            }
            else if (Regex.IsMatch(normalized, Strings.Cfq()))
            {
                name = Strings.Sd();
            }
        }
        if (name == null)
        {
            // Callers get null, not a label, when no resolver or test recognised the text.
            return null;
        }
        LabelInfo label = new LabelInfo { Name = name };
        ComponentType component = FindItemByName(name);
        Match match = Regex.Match(normalized, Strings.CfR());
        // The two-number form is read only for components with a non-empty Hint: group 1 goes to
        // MinScale and group 2 to MaxScale. Otherwise only the one-number pattern is tried and
        // MaxScale stays unset. Both parse with the invariant culture, so the decimal separator
        // does not depend on the machine locale.
        if (component.Hint.Length > 0 && match.Success)
        {
            label.MinScale = double.Parse(match.Groups[1].Value, InvariantCulture);
            label.MaxScale = double.Parse(match.Groups[2].Value, InvariantCulture);
        }
        else
        {
            Match match2 = Regex.Match(normalized, Strings.Cfr());
            if (match2.Success)
            {
                label.MinScale = double.Parse(match2.Groups[1].Value, InvariantCulture);
            }
        }
        // The first substring found sets the code. For CfS and Cfs the stored code differs from
        // the text that was tested.
        if (normalized.Contains(Strings.Bnu()))
        {
            label.Code = Strings.Bnu();
        }
        else if (normalized.Contains(Strings.rW()))
        {
            label.Code = Strings.rW();
        }
        else if (normalized.Contains(Strings.BnV()))
        {
            label.Code = Strings.BnV();
        }
        else if (normalized.Contains(Strings.Bnt()))
        {
            label.Code = Strings.Bnt();
        }
        else if (normalized.Contains(Strings.CfS()))
        {
            label.Code = Strings.bjy();
        }
        else if (normalized.Contains(Strings.Cfs()))
        {
            label.Code = Strings.beG();
        }
        else if (normalized.Contains(Strings.CCd()))
        {
            label.Code = Strings.CCd();
        }
        else if (normalized.Contains(Strings.CfT()))
        {
            label.Code = Strings.CfT();
        }
        if (name == Strings.bkV())
        {
            // Ordinal search keeps culture rules out of the position check.
            int openIndex = normalized.IndexOf(Strings.Cft(), StringComparison.Ordinal);
            int closeIndex = normalized.IndexOf(Strings.CfU(), StringComparison.Ordinal);
            // The bkw code needs both markers present with the opening one first. For example,
            // open at 3 and close at 10 gives bkw. A missing marker (-1), or close before open,
            // gives bkW. This overwrites any code chosen above.
            label.Code = ((closeIndex >= 0 && openIndex >= 0 && openIndex < closeIndex) ? Strings.bkw() : Strings.bkW());
        }
        if (name == Strings.blY())
        {
            // For blY this replaces the earlier code. tm is checked before tA, then the regex, and
            // CfV is the fallback.
            label.Code = (normalized.Contains(Strings.tm()) ? Strings.Cfw() : (normalized.Contains(Strings.tA()) ? Strings.CfW() : (Regex.IsMatch(normalized, Strings.Cfu()) ? Strings.Cfv() : Strings.CfV())));
        }
        // blY labels never get a category inferred here.
        if (name != Strings.blY())
        {
            if (normalized.Contains(Strings.tD()) || normalized.Contains(Strings.CfX()))
            {
                label.Category = Strings.tD();
            }
            else if (normalized.Contains(Strings.Cfx()))
            {
                label.Category = Strings.tA();
            }
            else if (normalized.Contains(Strings.CfY()) || normalized.Contains(Strings.Cfy()) || normalized.Contains(Strings.CfZ()))
            {
                label.Category = Strings.Bmm();
            }
            // A category the component does not list in DefaultKeys is discarded rather than kept
            // as an invalid value.
            if (label.Category != null && !component.DefaultKeys.Contains(label.Category))
            {
                label.Category = null;
            }
        }
        // Any surviving category forces the BYh title, so the regex and substring title tests run
        // only for labels without a category.
        if (label.Category != null)
        {
            label.Title = Strings.BYh();
        }
        else if (Regex.IsMatch(normalized, Strings.Cfz()))
        {
            label.Title = Strings.Bme();
        }
        else if (normalized.Contains(Strings.CGA()))
        {
            label.Title = Strings.Bmf();
        }
        // The title must be one of the options for the label's category, or for the first default
        // key when there is none. This relies on DefaultKeys having at least one entry.
        if (label.Title != null && !component.GetOptions(label.Category ?? component.DefaultKeys[0]).Contains(label.Title))
        {
            label.Title = null;
        }
        // The code survives only if the component lists it in EmptyOptions.
        if (label.Code != null && !component.EmptyOptions.Contains(label.Code))
        {
            label.Code = null;
        }
        // This default runs after the category and title checks above, so the Bmm and BYh pair it
        // sets is not checked against the component. It applies only when no scale was read or the
        // scale is one of DefaultDimensions.
        if (name == Strings.bDO() && label.Category == null && !Regex.IsMatch(normalized, Strings.CGa()) && (!label.MinScale.HasValue || DefaultDimensions.Contains(label.MinScale.Value)))
        {
            label.Category = Strings.Bmm();
            label.Title = Strings.BYh();
        }
        // For BqU with both scales read and no code left after validation, a code is derived from
        // the band. The category is used when present, otherwise the first default key.
        if (name == Strings.BqU() && label.Code == null && label.MinScale.HasValue && label.MaxScale.HasValue)
        {
            label.Code = BandLabel(label.Category ?? component.DefaultKeys[0], label.MinScale.Value, label.MaxScale.Value);
        }
        if (IsExcluded(component))
        {
            ParseLabelValues(normalized, component, label);
        }
        // These helpers run in this fixed order on the same label, so each one sees the fields set
        // above and any changes made by the helpers before it.
        ApplyLabelRules(normalized, label);
        ApplyLabelStyle(normalized, label);
        ResolveMatch(normalized, label);
        ApplyPattern(normalized, label);
        ApplyTextHints(normalized, label);
        return label;
    }
    public static ChartSettings Evaluate(EvaluationContext context)
    {
        Reporter reporter = new Reporter();
        reporter.Market = context;
        // An unknown component name fails at once with ArgumentException, and the message carries
        // the name.
        ComponentType component = FindItemByName(reporter.Market.Name) ?? throw new ArgumentException(Strings.CGB() + reporter.Market.Name);
        // Source is coerced to the first default key when it is empty or not allowed for this
        // component.
        if (string.IsNullOrEmpty(reporter.Market.Source) || !component.DefaultKeys.Contains(reporter.Market.Source))
        {
            reporter.Market.Source = component.DefaultKeys[0];
        }
        // A yx source is stored as q, but the material lookup below still receives yx whenever
        // Source is empty.
        if (reporter.Market.Source == Strings.yx())
        {
            reporter.Market.Source = Strings.q();
        }
        MaterialInfo material = MaterialInfo.Find((reporter.Market.Source.Length > 0) ? reporter.Market.Source : Strings.yx());
        // Code falls back to the first EmptyOptions entry, or q when that list is empty.
        if (!component.EmptyOptions.Contains(reporter.Market.Code))
        {
            reporter.Market.Code = component.EmptyOptions.FirstOrDefault() ?? Strings.q();
        }
        // Allowed types depend on the resolved material's key, so Type is checked only after the
        // material lookup.
        string[] options = component.GetOptions(material.Key);
        if (!options.Contains(reporter.Market.Type))
        {
            reporter.Market.Type = options.FirstOrDefault() ?? Strings.q();
        }
        // Components with a Hint need a positive Weight, and !(w > 0) also rejects NaN. An enabled
        // component throws. Any other copies Value into Weight.
        if (component.Hint.Length > 0 && !(reporter.Market.Weight > 0.0))
        {
            if (component.IsEnabled)
            {
                throw new ArgumentException(Strings.CGb() + component.Hint + Strings.CGC());
            }
            reporter.Market.Weight = reporter.Market.Value;
        }
        // Without a Hint the weight is meaningless and is forced to zero, so later code can
        // compare Weight with Value without stale input.
        if (component.Hint.Length == 0)
        {
            reporter.Market.Weight = 0.0;
        }
        // For BqU the weight must stay below the value by more than 1e-9. For example, Value 10
        // with Weight 10 throws, and Weight 9.5 passes.
        if (component.Identifier == Strings.BqU() && reporter.Market.Weight >= reporter.Market.Value - 1E-09)
        {
            throw new ArgumentException(Strings.CGc() + component.Hint + Strings.eF() + reporter.Market.Weight.ToString(Strings.KP(), InvariantCulture) + Strings.CGD() + reporter.Market.Value.ToString(Strings.KP(), InvariantCulture) + Strings.dt());
        }
        foreach (ColumnFormula formula in component.GetApplicable(reporter.Market))
        {
            // A variable is computed when it is not positive, unless the formula is required and
            // the variable already exists. So a required formula stored as 0 keeps its 0, while a
            // non-required 0 is replaced. The Bqo message marks computed values, and
            // AddRangeDetails later processes only those.
            if (!(reporter.Market.GetVariable(formula.Id) > 0.0) && (!formula.IsRequired || !reporter.Market.Variables.ContainsKey(formula.Id)))
            {
                reporter.Market.Variables[formula.Id] = formula.Evaluate(reporter.Market);
                reporter.Market.Messages[formula.Id] = Strings.Bqo();
            }
        }
        reporter.Filter = component.Resolver(reporter.Market);
        // An optional component predicate resets the visibility of the freshly resolved settings
        // before they are filled in.
        if (component.Filter != null && component.Filter(reporter.Market))
        {
            ResetVisibility(reporter.Filter);
        }
        reporter.Filter.CurrencyCode = component.Group;
        reporter.Filter.Description = component.Summary;
        reporter.Filter.IsEnabled = true;
        // Numbers are formatted with KP and the invariant culture. The weight is appended only
        // when it differs from the value by more than 1e-9.
        string valueText = reporter.Market.Value.ToString(Strings.KP(), InvariantCulture);
        bool hasMaterial = material.Key != Strings.yx();
        if (component.Hint.Length > 0 && System.Math.Abs(reporter.Market.Weight - reporter.Market.Value) > 1E-09)
        {
            valueText = valueText + Strings.wn() + reporter.Market.Weight.ToString(Strings.KP(), InvariantCulture);
        }
        // In the default name a material's category replaces the type, and the type appears only
        // when no material was found.
        reporter.Filter.DefaultName = component.Reference + component.Title + Strings.bCt() + valueText + ((reporter.Market.Code.Length > 0) ? (Strings.es() + reporter.Market.Code) : Strings.q()) + (hasMaterial ? (Strings.es() + material.Category) : ((reporter.Market.Type.Length > 0) ? (Strings.es() + reporter.Market.Type) : Strings.q())) + ((component.LabelProvider != null) ? component.LabelProvider(reporter.Market) : Strings.q());
        reporter.Filter.Source = Strings.aZi() + valueText;
        // The type suffix prefers the material's code. Without one it maps Bme and BYh to their
        // own texts and anything else to CGE.
        reporter.Filter.DefaultCode = component.Title + Strings.CGd() + valueText + ((reporter.Market.Code.Length > 0) ? (Strings.dr() + reporter.Market.Code) : Strings.q()) + (hasMaterial ? (Strings.dr() + material.DisplayName) : Strings.q()) + ((reporter.Market.Type.Length > 0) ? (Strings.bdB() + ((material.Code != null) ? material.Code : ((reporter.Market.Type == Strings.Bme()) ? Strings.CGF() : ((reporter.Market.Type == Strings.BYh()) ? Strings.CGe() : Strings.CGE())))) : Strings.q());
        if (component.Hint.Length > 0)
        {
            reporter.Filter.Tags.Add(Strings.BHe() + reporter.Market.Value.ToString(Strings.KP(), InvariantCulture) + Strings.EB() + component.Hint + Strings.es() + reporter.Market.Weight.ToString(Strings.KP(), InvariantCulture) + Strings.CGf());
        }
        bool hasErrors = reporter.Market.HasErrors;
        reporter.Filter.Notes = (hasErrors ? Strings.CGg() : Strings.CGG());
        if (hasErrors)
        {
            // Error tags list the item names of the formulas the reporter marks as tagged, in
            // GetApplicable order.
            List<string> tagNames = (from formula in component.GetApplicable(reporter.Market)
                                     where reporter.IsTagged(formula)
                                     select CachedDelegates.Instance.GetItemName(formula)).ToList();
            reporter.Filter.Tags.Add(Strings.CGH() + string.Join(Strings.dr(), tagNames) + Strings.Lt());
            reporter.Filter.Names.Add(Strings.CGh());
        }
        if (reporter.Market.Messages.Values.Any(CachedDelegates.Instance.StartsWithSuffixN))
        {
            reporter.Filter.Tags.Add(Strings.CGI());
        }
        // The same settings object is passed as both arguments.
        ApplyExtents(reporter.Filter, reporter.Filter);
        // These two units are always added, before any context layers, so they keep the first
        // positions in Units.
        reporter.Filter.Units.Add(new UnitCatalog
        {
            Prefix = Strings.CGi(),
            Symbol = Strings.RJ(),
            Caption = component.Title + ((reporter.Market.Code.Length > 0) ? (Strings.gL() + reporter.Market.Code) : Strings.q()) + (hasMaterial ? (Strings.gL() + material.DisplayName) : Strings.q()) + ((reporter.Market.Type.Length > 0) ? (Strings.gL() + reporter.Market.Type) : Strings.q())
        });
        reporter.Filter.Units.Add(new UnitCatalog
        {
            Prefix = Strings.CGJ(),
            Symbol = Strings.RJ(),
            Caption = (hasErrors ? (reporter.Market.Messages.Values.Any(CachedDelegates.Instance.IsNotExcludedValue) ? Strings.CGK() : Strings.BqP()) : (reporter.Market.Messages.Values.Any(CachedDelegates.Instance.StartsWithEither2) ? Strings.CGj() : Strings.CFY()))
        });
        // Context layers are added only when no existing unit matches through IssuerMatcher, so
        // duplicates of earlier units are skipped.
        foreach (UnitCatalog layer in reporter.Market.Layers)
        {
            IssuerMatcher matcher = new IssuerMatcher();
            matcher.Issuer = layer;
            if (!reporter.Filter.Units.Any(matcher.Matches))
            {
                reporter.Filter.Units.Add(matcher.Issuer);
            }
        }
        // Exclusions is assigned right before the Where that calls reporter.IsExcluded.
        reporter.Exclusions = component.DefaultOptionsProvider(reporter.Market);
        foreach (ColumnFormula formula in component.GetApplicable(reporter.Market).Where(reporter.IsExcluded))
        {
            // Threshold is rounded to three decimals. For example, 1.23456 becomes 1.235.
            reporter.Filter.Entries.Add(new DisplayOptions
            {
                Title = formula.RenderTemplate,
                Description = formula.Id,
                Threshold = System.Math.Round(reporter.Market.GetVariable(formula.Id), 3),
                IsEnabled = formula.IsVisible
            });
        }
        if (component.OptionsProvider != null)
        {
            foreach (string option in from tag in component.OptionsProvider(reporter.Market)
                                      where reporter.PassesFilter(tag)
                                      select tag)
            {
                // Threshold is 0 only for a flag that exists and is false. A missing flag counts
                // as 1.
                reporter.Filter.Entries.Add(new DisplayOptions
                {
                    Title = option,
                    Description = Strings.q(),
                    Footer = Strings.BpN(),
                    Threshold = (reporter.Market.Flags.TryGetValue(option, out var flagValue) && !flagValue) ? 0.0 : 1.0
                });
            }
        }
        // This reads the entries added above and the Bqo messages set during variable filling, so
        // it has to run after both.
        if (IsSupported(component))
        {
            AddRangeDetails(component, reporter.Market, reporter.Filter);
        }
        List<string> notes = (from formula in component.GetApplicable(reporter.Market)
                              where reporter.IsIncluded(formula)
                              select reporter.Describe(formula)).ToList();
        if (notes.Count > 0)
        {
            // Describe output is joined with KG into a single unit, and nothing is added when no
            // formula is included.
            reporter.Filter.Units.Add(new UnitCatalog
            {
                Prefix = Strings.CGk(),
                Symbol = Strings.RJ(),
                Caption = string.Join(Strings.KG(), notes)
            });
        }
        WriteSegmentReport(component, reporter.Market, reporter.Filter, valueText);
        reporter.Filter.Footer = Strings.aZi();
        reporter.Filter.Offset = reporter.Market.Value;
        if (component.Hint.Length > 0)
        {
            reporter.Filter.Label = Strings.CGL();
            // Weight is exposed only for components with a Hint. For the others it was forced to
            // zero above.
            reporter.Filter.Weight = reporter.Market.Weight;
        }
        // Keys is filled case-insensitively before the Options dictionary, whose variable and
        // message filters call reporter.HasKey.
        reporter.Keys = new HashSet<string>(component.GetApplicable(reporter.Market).Select(CachedDelegates.Instance.GetItemCode), StringComparer.OrdinalIgnoreCase);
        reporter.Filter.Options = new Dictionary<string, object>
        {
            [Strings.Bgr()] = component.Identifier,
            [Strings.Zc()] = reporter.Market.Value,
            [Strings.BNG()] = reporter.Market.Code,
            [Strings.BNf()] = reporter.Market.Type,
            [Strings.BRD()] = reporter.Market.Variables.Where(reporter.HasKey).ToDictionary(CachedDelegates.Instance.GetKeyOfBoolEntry, CachedDelegates.Instance.GetBoolEntryAsNumber),
            [Strings.BCs()] = reporter.Market.Messages.Where(reporter.HasKey).ToDictionary(CachedDelegates.Instance.GetKeyOfStringEntryB, CachedDelegates.Instance.GetValueOfStringEntryB)
        };
        if (hasMaterial)
        {
            // These optional entries are added only when present, so readers of Options must
            // handle missing keys.
            reporter.Filter.Options[Strings.BFF()] = material.Key;
        }
        if (reporter.Market.Flags.Count > 0)
        {
            reporter.Filter.Options[Strings.BpN()] = reporter.Market.Flags.ToDictionary(CachedDelegates.Instance.GetKeyOfBoolEntry, CachedDelegates.Instance.GetBoolEntryAsNumber);
        }
        if (component.Hint.Length > 0)
        {
            reporter.Filter.Options[Strings.BRC()] = reporter.Market.Weight;
        }
        // These helpers run after Options and Entries are complete and in this fixed order, each
        // working on the same settings.
        ResetFlags(component, reporter.Market, reporter.Filter);
        ApplyRulesTo(component, reporter.Market, reporter.Filter);
        AppendWarnings(component, reporter.Market, reporter.Filter);
        AppendEntryDetails(component, reporter.Market, reporter.Filter);
        AppendTitle(component, reporter.Market, reporter.Filter);
        AddSizeWarnings(component, reporter.Market, reporter.Filter);
        ApplyDimensionText(component, reporter.Market, reporter.Filter);
        EnsureDefaultNote(component, reporter.Market, reporter.Filter, material);
        foreach (SeriesConfig series in reporter.Filter.Series)
        {
            // Filled series are bounded by Weight and the others by Value. MinLimit copies that
            // bound only when IsSet, otherwise it stays null.
            double limit = (series.IsFilled ? reporter.Market.Weight : reporter.Market.Value);
            series.MaxLimit = limit;
            series.MinLimit = (reporter.Market.IsSet ? new double?(limit) : null);
            // A per-title alias wins, then the component's Formula, then the context's Mode.
            series.Axis = ((component.Aliases != null && component.Aliases.TryGetValue(series.Title, out var alias)) ? alias : (component.Formula ?? reporter.Market.Mode));
        }
        return reporter.Filter;
    }
    internal static bool IsSupported(ComponentType component)
    {
        // A null component returns false. Otherwise it needs either a Unit in FittingKindList with
        // an identifier other than abx, or the zD identifier.
        return component != null && ((FittingKindList.Contains(component.Unit) && component.Identifier != Strings.abx()) || component.Identifier == Strings.zD());
    }
    internal static Quantity BuildAmount(EvaluationContext context)
    {
        return new Quantity(context.Value, Strings.CGl());
    }
    internal static Quantity BuildRange(EvaluationContext context)
    {
        // A positive weight is used with the CGM unit. Otherwise the value is used with the same
        // CGl unit as BuildAmount.
        return new Quantity((context.Weight > 0.0) ? context.Weight : context.Value, (context.Weight > 0.0) ? Strings.CGM() : Strings.CGl());
    }
    private static void AddRangeDetails(ComponentType component, EvaluationContext context, ChartSettings settings)
    {
        // CurrencyCode was set from component.Group in Evaluate, so this compares the component's
        // group.
        bool enableAll = settings.CurrencyCode == Strings.BUX();
        List<string> details = new List<string>();
        foreach (DisplayOptions item in settings.Entries.Where(CachedDelegates.Instance.IsUnitMatch))
        {
            // Only entries whose value Evaluate computed, marked Bqo, are fitted. Entries without
            // a message or with any other message are skipped.
            if (!context.Messages.TryGetValue(item.Description, out var value) || value != Strings.Bqo())
            {
                continue;
            }
            ColumnFormula formula = component.FindById(item.Description);
            if (formula != null)
            {
                // A null result from FitResponse leaves the entry unchanged and adds no detail
                // line.
                Quantity? quantity = FitResponse(component, formula, context, item.Threshold);
                if (quantity.HasValue)
                {
                    item.Unit = quantity.Value.Expression;
                    if (enableAll)
                    {
                        item.IsEnabled = true;
                    }
                    details.Add(item.Title + Strings.jo() + CleanText(quantity.Value.Expression));
                }
            }
        }
        if (details.Count > 0)
        {
            settings.Units.Add(new UnitCatalog
            {
                Prefix = Strings.CGm(),
                Symbol = Strings.RJ(),
                Caption = string.Join(Strings.KG(), details)
            });
        }
    }
    internal static string CleanText(string value)
    {
        // Null input is treated as q before the regex and the literal replacements run.
        string text = Regex.Replace(value ?? Strings.q(), Strings.CGN(), Strings.CGn()).Replace(Strings.qY(), Strings.q()).Replace(Strings.ss(), Strings.q())
            .Replace(Strings.CGO(), Strings.hd());
        // Each pass drops the first and last character, so nested wrappers are peeled until the
        // text no longer both starts with wL and ends with dt.
        while (text.StartsWith(Strings.wL()) && text.EndsWith(Strings.dt()))
        {
            text = text.Substring(1, text.Length - 2);
        }
        // Any wL or dt still left inside the text is then removed wherever it occurs.
        return text.Replace(Strings.wL(), Strings.q()).Replace(Strings.dt(), Strings.q());
    }
}
