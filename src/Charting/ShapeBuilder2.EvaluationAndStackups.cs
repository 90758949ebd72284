/*
 * Defines the component types used for evaluation and builds evaluation contexts from them,
 * optionally topped up with values stored per component in JSON stackup files. BuildItemList
 * configures types inline, runs a fixed chain of passes over the same list, then assigns filters.
 * CreateEvaluation picks a key, code and type for a value and fills variables from the type's
 * applicable formulas. CreateEvaluationWithBonus then uses BuildKey to find a stackup file, and if
 * a sheet matches the thickness, ApplyBonuses overlays its values. SaveRecord, SerializeStackup
 * and ParseStackup form the read-modify-write cycle for those files under StoragePath.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Geometry;
using Hydraulics;

namespace Charting
{
    internal static partial class ShapeBuilder2
    {
        /// <summary>
        /// Builds the type list in three stages. Seven types are configured inline and appended in
        /// order, the same list is handed to each registration pass below, and filters are then
        /// assigned by identifier. A type needs a non-empty DefaultKeys whenever CreateEvaluation
        /// is called without a matching key, since that method falls back to DefaultKeys[0].
        /// </summary>
        private static List<ComponentType> BuildItemList()
        {
            List<ComponentType> hcs = new List<ComponentType>();
            // hcs, list and the later listN locals are all the same List instance, so every Add
            // below appends to the one list that is returned.
            List<ComponentType> list = hcs;
            ComponentType c = new ComponentType();
            c.Identifier = Resources.Strings.bzX();
            c.DefaultKeys = StandardKeys;
            c.DefaultValue = Resources.Strings.PrimaryDefaultValue();
            c.Title = Resources.Strings.FirstComponentTitle();
            c.Group = Resources.Strings.PrimaryGroup();
            c.Summary = Resources.Strings.EmptyText();
            c.Unit = Resources.Strings.PrimaryUnit();
            c.DefaultOptionsProvider = new Func<EvaluationContext, string[]>(GetDefaultKeys);
            // When CreateEvaluation gets no code, it uses the first EmptyOptions entry. This type
            // therefore falls back to OptionA, while the second type lists the same two options in
            // reverse and falls back to OptionB.
            c.EmptyOptions = new string[]
            {
                Resources.Strings.OptionA(),
                Resources.Strings.OptionB()
            };
            // The first three types share a similar layout: a scaled series whose two arguments
            // differ per type; the base, offset and total series; a run of CreateSeries entries
            // that reuse several ids across types but bind different transforms; and a trailing
            // labeled series.
            c.Items.Add(CreateScaledSeries(2.4, 30.0));
            c.Items.Add(CreateBaseSeries());
            c.Items.Add(CreateOffsetSeries());
            c.Items.Add(CreateTotalSeries());
            c.Items.Add(CreateSeries(Resources.Strings.bAw(), Resources.Strings.TemplateA(), new Func<double, double>(CachedDelegates.Instance.ScaleBc17), Resources.Strings.EmptyText()));
            c.Items.Add(CreateSeries(Resources.Strings.bAx(), Resources.Strings.TemplateB(), new Func<double, double>(CachedDelegates.Instance.ScaleBD19), Resources.Strings.EmptyText()));
            c.Items.Add(CreateSeries(Resources.Strings.bAy(), Resources.Strings.TemplateC(), new Func<double, double>(CachedDelegates.Instance.ScaleBd09), Resources.Strings.EmptyText()));
            c.Items.Add(CreateSeries(Resources.Strings.CAm(), Resources.Strings.TemplateD(), new Func<double, double>(CachedDelegates.Instance.ScaleBE32), Resources.Strings.EmptyText()));
            c.Items.Add(CreateSeries(Resources.Strings.CAN(), Resources.Strings.TemplateE(), new Func<double, double>(CachedDelegates.Instance.ScaleBe22b), Resources.Strings.EmptyText()));
            c.Items.Add(CreateSeries(Resources.Strings.bab(), Resources.Strings.TemplateF(), new Func<double, double>(CachedDelegates.Instance.ScaleBF025), Resources.Strings.EmptyText()));
            c.Items.Add(CreateSeries(Resources.Strings.bGR(), Resources.Strings.TemplateG(), new Func<double, double>(CachedDelegates.Instance.ClampScaleBf), Resources.Strings.EmptyText()));
            c.Items.Add(CreateLabeledSeries(Resources.Strings.EmptyText(), false));
            // The first three types resolve their settings through BuildDrawing; the types below
            // use other resolvers.
            c.Resolver = new Func<EvaluationContext, ChartSettings>(BuildDrawing);
            list.Add(c);
            List<ComponentType> list2 = hcs;
            ComponentType c2 = new ComponentType();
            c2.Identifier = Resources.Strings.bzx();
            c2.DefaultKeys = StandardKeys;
            c2.DefaultValue = Resources.Strings.PrimaryDefaultValue();
            c2.Title = Resources.Strings.SecondComponentTitle();
            c2.Group = Resources.Strings.PrimaryGroup();
            c2.Summary = Resources.Strings.EmptyText();
            c2.Unit = Resources.Strings.PrimaryUnit();
            c2.DefaultOptionsProvider = new Func<EvaluationContext, string[]>(GetDefaultKeys);
            c2.EmptyOptions = new string[]
            {
                Resources.Strings.OptionB(),
                Resources.Strings.OptionA()
            };
            c2.Items.Add(CreateScaledSeries(2.6, 32.0));
            c2.Items.Add(CreateBaseSeries());
            c2.Items.Add(CreateOffsetSeries());
            c2.Items.Add(CreateTotalSeries());
            c2.Items.Add(CreateSeries(Resources.Strings.bAw(), Resources.Strings.TemplateA(), new Func<double, double>(CachedDelegates.Instance.ScaleBG19), Resources.Strings.EmptyText()));
            c2.Items.Add(CreateSeries(Resources.Strings.bAx(), Resources.Strings.TemplateB(), new Func<double, double>(CachedDelegates.Instance.ScaleBg15), Resources.Strings.EmptyText()));
            c2.Items.Add(CreateSeries(Resources.Strings.bAy(), Resources.Strings.TemplateC(), new Func<double, double>(CachedDelegates.Instance.ScaleBH1), Resources.Strings.EmptyText()));
            c2.Items.Add(CreateSeries(Resources.Strings.CAm(), Resources.Strings.TemplateD(), new Func<double, double>(CachedDelegates.Instance.ScaleBh26), Resources.Strings.EmptyText()));
            c2.Items.Add(CreateSeries(Resources.Strings.CAN(), Resources.Strings.TemplateE(), new Func<double, double>(CachedDelegates.Instance.ScaleBI2), Resources.Strings.EmptyText()));
            c2.Items.Add(CreateSeries(Resources.Strings.bab(), Resources.Strings.TemplateF(), new Func<double, double>(CachedDelegates.Instance.ScaleBi025), Resources.Strings.EmptyText()));
            c2.Items.Add(CreateSeries(Resources.Strings.bGR(), Resources.Strings.TemplateG(), new Func<double, double>(CachedDelegates.Instance.ClampScaleBJ), Resources.Strings.EmptyText()));
            c2.Items.Add(CreateLabeledSeries(Resources.Strings.EmptyText(), false));
            c2.Resolver = new Func<EvaluationContext, ChartSettings>(BuildDrawing);
            list2.Add(c2);
            List<ComponentType> list3 = hcs;
            ComponentType c3 = new ComponentType();
            c3.Identifier = Resources.Strings.bAS();
            // This type draws its keys from AlternateKeys rather than StandardKeys. Its
            // EmptyOptions list OptionC first, so OptionC is its default code.
            c3.DefaultKeys = AlternateKeys;
            c3.DefaultValue = Resources.Strings.PrimaryDefaultValue();
            c3.Title = Resources.Strings.ThirdComponentTitle();
            c3.Group = Resources.Strings.PrimaryGroup();
            c3.Summary = Resources.Strings.EmptyText();
            c3.Unit = Resources.Strings.PrimaryUnit();
            c3.DefaultOptionsProvider = new Func<EvaluationContext, string[]>(GetDefaultKeys);
            c3.EmptyOptions = new string[]
            {
                Resources.Strings.OptionC(),
                Resources.Strings.OptionD()
            };
            // This type has six CreateSeries entries instead of seven, including two ids, bAz and
            // baa, that the first two types do not use.
            c3.Items.Add(CreateScaledSeries(2.2, 28.0));
            c3.Items.Add(CreateBaseSeries());
            c3.Items.Add(CreateOffsetSeries());
            c3.Items.Add(CreateTotalSeries());
            c3.Items.Add(CreateSeries(Resources.Strings.bAw(), Resources.Strings.TemplateA(), new Func<double, double>(CachedDelegates.Instance.ScaleBj16), Resources.Strings.EmptyText()));
            c3.Items.Add(CreateSeries(Resources.Strings.bAx(), Resources.Strings.TemplateH(), new Func<double, double>(CachedDelegates.Instance.ScaleBK11), Resources.Strings.EmptyText()));
            c3.Items.Add(CreateSeries(Resources.Strings.bAy(), Resources.Strings.TemplateI(), new Func<double, double>(CachedDelegates.Instance.ScaleBk06), Resources.Strings.EmptyText()));
            c3.Items.Add(CreateSeries(Resources.Strings.bAz(), Resources.Strings.TemplateJ(), new Func<double, double>(CachedDelegates.Instance.ScaleBL3), Resources.Strings.EmptyText()));
            c3.Items.Add(CreateSeries(Resources.Strings.baa(), Resources.Strings.TemplateK(), new Func<double, double>(CachedDelegates.Instance.ScaleBl035), Resources.Strings.EmptyText()));
            c3.Items.Add(CreateSeries(Resources.Strings.bab(), Resources.Strings.TemplateL(), new Func<double, double>(CachedDelegates.Instance.ScaleBM006), Resources.Strings.EmptyText()));
            c3.Items.Add(CreateLabeledSeries(Resources.Strings.EmptyText(), false));
            c3.Resolver = new Func<EvaluationContext, ChartSettings>(BuildDrawing);
            list3.Add(c3);
            // One Haircuts object serves the fourth, fifth and sixth types. Its Transform delegate
            // is assigned once and passed to each of them as the CAX series transform. Its Low and
            // High methods are bound to this same instance, so anything they read from it is
            // shared among those types.
            Haircuts haircuts = new Haircuts();
            haircuts.Transform = new Func<double, double>(CachedDelegates.Instance.ScaleBm125);
            List<ComponentType> list4 = hcs;
            ComponentType c4 = new ComponentType();
            c4.Identifier = Resources.Strings.bDR();
            c4.DefaultKeys = DefaultLabels2;
            c4.DefaultValue = Resources.Strings.SecondaryDefaultValue();
            c4.Title = Resources.Strings.FourthComponentTitle();
            c4.Group = Resources.Strings.SecondaryGroup();
            c4.Summary = Resources.Strings.SummaryA();
            c4.Unit = Resources.Strings.SecondaryUnit();
            // The fourth and fifth types take their default options from GetKindKeys, the sixth
            // from GetRequiredKeys and the seventh from SelectBqLabels, in place of the
            // GetDefaultKeys used by the first three.
            c4.DefaultOptionsProvider = new Func<EvaluationContext, string[]>(GetKindKeys);
            c4.Items.Add(CreateSeries(Resources.Strings.CAX(), Resources.Strings.TemplateM(), haircuts.Transform, Resources.Strings.EmptyText()));
            // The fourth and fifth types differ in this series, which uses haircuts.Low here and
            // haircuts.High in the fifth, and also in their other transforms and their resolvers.
            c4.Items.Add(CreateSeries(Resources.Strings.CAx(), Resources.Strings.TemplateN(), new Func<double, double>(haircuts.Low), Resources.Strings.EmptyText()));
            c4.Items.Add(CreateSeries(Resources.Strings.bAQ(), Resources.Strings.TemplateO(), new Func<double, double>(CachedDelegates.Instance.ScaleBN135), Resources.Strings.EmptyText()));
            c4.Items.Add(CreateSeries(Resources.Strings.baR(), Resources.Strings.TemplateP(), new Func<double, double>(CachedDelegates.Instance.ScaleBn08), Resources.Strings.EmptyText()));
            c4.Items.Add(CreateTotalSeries());
            c4.Items.Add(CreateLabeledSeries(Resources.Strings.EmptyText(), false));
            // The fourth and fifth types resolve through delegates on CachedDelegates.Instance,
            // the sixth through BuildFlangedProfile and the seventh through BuildSimpleSection.
            c4.Resolver = new Func<EvaluationContext, ChartSettings>(CachedDelegates.Instance.CalcBpFirst90);
            list4.Add(c4);
            List<ComponentType> list5 = hcs;
            ComponentType c5 = new ComponentType();
            c5.Identifier = Resources.Strings.bDs();
            c5.DefaultKeys = DefaultLabels2;
            c5.DefaultValue = Resources.Strings.SecondaryDefaultValue();
            c5.Title = Resources.Strings.FifthComponentTitle();
            c5.Group = Resources.Strings.SecondaryGroup();
            c5.Summary = Resources.Strings.SummaryA();
            c5.Unit = Resources.Strings.SecondaryUnit();
            c5.DefaultOptionsProvider = new Func<EvaluationContext, string[]>(GetKindKeys);
            c5.Items.Add(CreateSeries(Resources.Strings.CAX(), Resources.Strings.TemplateM(), haircuts.Transform, Resources.Strings.EmptyText()));
            c5.Items.Add(CreateSeries(Resources.Strings.CAx(), Resources.Strings.TemplateN(), new Func<double, double>(haircuts.High), Resources.Strings.EmptyText()));
            c5.Items.Add(CreateSeries(Resources.Strings.bAQ(), Resources.Strings.TemplateO(), new Func<double, double>(CachedDelegates.Instance.ScaleBO135), Resources.Strings.EmptyText()));
            c5.Items.Add(CreateSeries(Resources.Strings.baR(), Resources.Strings.TemplateP(), new Func<double, double>(CachedDelegates.Instance.ScaleBo08), Resources.Strings.EmptyText()));
            c5.Items.Add(CreateTotalSeries());
            c5.Items.Add(CreateLabeledSeries(Resources.Strings.EmptyText(), false));
            c5.Resolver = new Func<EvaluationContext, ChartSettings>(CachedDelegates.Instance.CalcBQSecond45);
            list5.Add(c5);
            List<ComponentType> list6 = hcs;
            ComponentType c6 = new ComponentType();
            c6.Identifier = Resources.Strings.ZL();
            c6.DefaultKeys = DefaultLabels2;
            c6.DefaultValue = Resources.Strings.SecondaryDefaultValue();
            c6.Title = Resources.Strings.SixthComponentTitle();
            c6.Group = Resources.Strings.SecondaryGroup();
            c6.Summary = Resources.Strings.SummaryB();
            c6.Unit = Resources.Strings.SecondaryUnit();
            c6.DefaultOptionsProvider = new Func<EvaluationContext, string[]>(GetRequiredKeys);
            c6.Items.Add(CreateSeries(Resources.Strings.CAX(), Resources.Strings.TemplateM(), haircuts.Transform, Resources.Strings.EmptyText()));
            c6.Items.Add(CreateSeries(Resources.Strings.CAY(), Resources.Strings.TemplateQ(), new Func<double, double>(CachedDelegates.Instance.ScaleBP13), Resources.Strings.EmptyText()));
            c6.Items.Add(CreateSeries(Resources.Strings.bAQ(), Resources.Strings.TemplateO(), new Func<double, double>(CachedDelegates.Instance.ScaleBp135), Resources.Strings.EmptyText()));
            c6.Items.Add(CreateSeries(Resources.Strings.baR(), Resources.Strings.TemplateP(), new Func<double, double>(CachedDelegates.Instance.ScaleBQ08), Resources.Strings.EmptyText()));
            c6.Items.Add(CreateTotalSeries());
            c6.Items.Add(CreateLabeledSeries(Resources.Strings.EmptyText(), false));
            c6.Resolver = new Func<EvaluationContext, ChartSettings>(BuildFlangedProfile);
            list6.Add(c6);
            List<ComponentType> list7 = hcs;
            ComponentType c7 = new ComponentType();
            c7.Identifier = Resources.Strings.Sd();
            c7.DefaultKeys = DefaultLabels2;
            c7.DefaultValue = Resources.Strings.SecondaryDefaultValue();
            c7.Title = Resources.Strings.SeventhComponentTitle();
            c7.Group = Resources.Strings.SecondaryGroup();
            c7.Summary = Resources.Strings.SummaryC();
            c7.Unit = Resources.Strings.SecondaryUnit();
            c7.DefaultOptionsProvider = new Func<EvaluationContext, string[]>(CachedDelegates.Instance.SelectBqLabels);
            c7.Items.Add(CreateScaledSeries(1.8, 10.0));
            c7.Items.Add(CreateSeries(Resources.Strings.bAQ(), Resources.Strings.TemplateR(), new Func<double, double>(CachedDelegates.Instance.ScaleBq135), Resources.Strings.EmptyText()));
            c7.Items.Add(CreateTotalSeries());
            c7.Items.Add(CreateLabeledSeries(Resources.Strings.EmptyText(), false));
            // Unlike every other item here, this one is built directly as a ColumnFormula carrying
            // a Condition (IsKindMatch) and a Label. It is added after the labeled series instead
            // of before it.
            c7.Items.Add(new ColumnFormula
            {
                Id = Resources.Strings.baR(),
                Template = Resources.Strings.TemplateS(),
                Transform = new Func<double, double>(CachedDelegates.Instance.ScaleBR_Rounded),
                Condition = new Func<EvaluationContext, bool>(IsKindMatch),
                Label = Resources.Strings.LabelA()
            });
            c7.Resolver = new Func<EvaluationContext, ChartSettings>(BuildSimpleSection);
            list7.Add(c7);
            // These passes run in this fixed order over the same list. The filter loop below runs
            // only after all of them, so it also covers any types they add.
            PopulateRows(hcs);
            AddTemplates(hcs);
            RegisterLayerGroups(hcs);
            AddDefinitions(hcs);
            BuildPrimaryRules(hcs);
            BuildSecondaryRules(hcs);
            BindDataSources(hcs);
            RegisterBuilders(hcs);
            RegisterFactories(hcs);
            RegisterPrimaryHandlers(hcs);
            RegisterSecondaryHandlers(hcs);
            RegisterBuilders2(hcs);
            BindPrimaryChart(hcs);
            BindSecondaryCharts(hcs);
            ConfigureFamilyParameters(hcs);
            AddMainProfiles(hcs);
            AddExtraTags(hcs);
            AddSections(hcs);
            PopulateMenuEntries(hcs);
            ApplyLayers(hcs);
            ConfigureControls(hcs);
            InsertLayerNames(hcs);
            AddPrimaryEntries(hcs);
            AddSummaryEntries(hcs);
            RegisterGroups(hcs);
            WrapSymbolSelectors(hcs);
            BuildSections(hcs);
            RegisterTemplates(hcs);
            RegisterTemplates2(hcs);
            ApplyOverrides(hcs);
            DrawPumpCurves(hcs);
            BuildCatalog(hcs);
            EnsureDefaultPreset(hcs);
            PrepareItems(hcs);
            // ForcedKeys is checked first, so a type listed in both sets gets IsSpecialKind. A
            // type in neither set keeps whatever Filter it already had.
            foreach (ComponentType c8 in hcs)
            {
                if (ForcedKeys.Contains(c8.Identifier))
                {
                    c8.Filter = new Func<EvaluationContext, bool>(IsSpecialKind);
                }
                else
                {
                    if (FormulaTypes.Contains(c8.Identifier))
                    {
                        c8.Filter = new Func<EvaluationContext, bool>(CachedDelegates.Instance.IsAlwaysTrue);
                    }
                }
            }
            return hcs;
        }
        /// <summary>
        /// Builds a context in four steps: resolve the key, resolve the type name, pick the code,
        /// then run the applicable formulas. The key is used only if DefaultKeys contains it;
        /// otherwise DefaultKeys[0] is used, so a null key and an unknown key both fall back to the
        /// first key.
        /// </summary>
        public static EvaluationContext CreateEvaluation(ComponentType type, double value, string code = null, string typeName = null, string key = null, double weight = 0.0)
        {
            string text = (key != null && type.DefaultKeys.Contains(key)) ? key : type.DefaultKeys[0];
            typeName = ResolveTagAlias(type, text, typeName);
            string[] array = type.GetValues(text, value);
            // Only the banded component computes a code from its band, and only when the caller
            // passed none, so an explicit code is kept as given.
            if (code == null && type.Identifier == Resources.Strings.BandedComponentId())
            {
                code = BandLabel(text, value, weight);
            }
            // Source shows NoKeyMarker as empty text. Code falls back to the first EmptyOptions
            // entry, then to empty text. Type keeps the given typeName when GetValues lists it, or
            // when the key is NoKeyMarker even if it is unlisted; otherwise it takes the first
            // listed value or empty text. Example: typeName X with values [A, B] gives A under a
            // normal key but X under NoKeyMarker.
            EvaluationContext eh = new EvaluationContext
            {
                Name = type.Identifier,
                Value = value,
                Weight = weight,
                Source = ((text == Resources.Strings.NoKeyMarker()) ? Resources.Strings.EmptyText() : text),
                Code = (code ?? (type.EmptyOptions.FirstOrDefault<string>() ?? Resources.Strings.EmptyText())),
                Type = ((typeName == null || !array.Contains(typeName)) ? ((typeName == null || !(text == Resources.Strings.NoKeyMarker())) ? (array.FirstOrDefault<string>() ?? Resources.Strings.EmptyText()) : typeName) : typeName)
            };
            // Each applicable formula's result is stored under its Id with the default message. It
            // is written into eh before the next formula is evaluated against the same context. If
            // two formulas share an Id, the later one's value is what remains.
            foreach (ColumnFormula formula in type.GetApplicable(eh))
            {
                eh.Variables[formula.Id] = formula.Evaluate(eh);
                eh.Messages[formula.Id] = Resources.Strings.DefaultMessage();
            }
            return eh;
        }
        /// <summary>
        /// The stackup file key comes from the resolved Source and Weight, not from the raw key
        /// argument, so an unknown key looks up the file of the fallback key. A missing or
        /// unreadable file, or no sheet matching the thickness, returns the context unchanged.
        /// </summary>
        public static EvaluationContext CreateEvaluationWithBonus(ComponentType type, double value, string code = null, string typeName = null, string key = null, double weight = 0.0)
        {
            EvaluationContext res = CreateEvaluation(type, value, code, typeName, key, weight);
            Stackup stackup = LoadStackup(BuildKey(type, res.Source, res.Weight));
            Sheet sheet = stackup?.FindByThickness(value);
            if (sheet != null)
            {
                ApplyBonuses(res, sheet, stackup);
            }
            return res;
        }
        /// <summary>
        /// Joins the identifier with the key and the weight. The key is skipped when empty or
        /// NoKeyMarker. The weight appears only for types with a non-empty Hint and a weight above
        /// zero, formatted with the invariant culture so the name does not change with locale.
        /// Example: identifier P, key K and weight 2.5 give P, KeySeparator, K, WeightSeparator and
        /// 2.5 in WeightFormat; with weight 0 the result is just P, KeySeparator, K.
        /// </summary>
        public static string BuildKey(ComponentType type, string text, double d)
        {
            string text2 = type.Identifier;
            if (!string.IsNullOrEmpty(text))
            {
                if (text != Resources.Strings.NoKeyMarker())
                {
                    text2 = text2 + Resources.Strings.KeySeparator() + text;
                }
            }
            if (type.Hint.Length > 0 && d > 0.0)
            {
                text2 = text2 + Resources.Strings.WeightSeparator() + d.ToString(Resources.Strings.WeightFormat(), InvariantCulture);
            }
            return text2;
        }
        /// <summary>
        /// Overlays a sheet onto a context. Positive overrides replace formula values, and the
        /// layer list merges the stackup's sequences with the sheet's items.
        /// </summary>
        public static void ApplyBonuses(EvaluationContext context, Sheet sheet, Stackup stackup)
        {
            foreach (KeyValuePair<string, double?> entry in sheet.Overrides)
            {
                double? num = entry.Value;
                // A null, zero or negative override is skipped, so the formula value and its
                // default message stay in place. Example: overrides {a: 3, b: 0, c: null} change
                // only a.
                if (num != null)
                {
                    double num2 = num.GetValueOrDefault();
                    if (num2 > 0.0)
                    {
                        context.Variables[entry.Key] = num2;
                        sheet.Labels.TryGetValue(entry.Key, out string value);
                        // The message starts with SymmetricPrefix for a symmetric stackup. It then
                        // adds the sheet's label for that key after OverrideNotePrefix, or
                        // DefaultOverrideNote when the label is missing or empty.
                        context.Messages[entry.Key] = ((stackup != null && stackup.IsSymmetric) ? Resources.Strings.SymmetricPrefix() : Resources.Strings.EmptyText()) + (string.IsNullOrEmpty(value) ? Resources.Strings.DefaultOverrideNote() : (Resources.Strings.OverrideNotePrefix() + value));
                    }
                }
            }
            // Sequences come first and sheet items after them. Both are grouped by GetName
            // ignoring case, and LastItemOfGroup keeps one item per group. GroupBy keeps groups in
            // order of first appearance, so sequences [A, B] and items [b, C] give three layers in
            // the order A, the B group, C. With no stackup, only the sheet items are grouped.
            context.Layers = (stackup?.Sequences ?? new List<UnitCatalog>()).Concat(sheet.Items)
                .GroupBy(new Func<UnitCatalog, string>(CachedDelegates.Instance.GetName), StringComparer.OrdinalIgnoreCase)
                .Select(new Func<IGrouping<string, UnitCatalog>, UnitCatalog>(CachedDelegates.Instance.LastItemOfGroup))
                .ToList<UnitCatalog>();
        }
        /// <summary>
        /// The name is used directly as the file name, so each key from BuildKey maps to its own
        /// file under StoragePath.
        /// </summary>
        private static string GetStackupPath(string name)
        {
            return Path.Combine(StoragePath, name + Resources.Strings.FileExtension());
        }
        /// <summary>
        /// A missing file and any failure while reading or parsing both give null, so callers
        /// cannot tell these cases apart. CreateEvaluationWithBonus then skips the bonus.
        /// </summary>
        public static Stackup LoadStackup(string name)
        {
            Stackup result;
            try
            {
                string path = GetStackupPath(name);
                if (!File.Exists(path))
                {
                    result = null;
                }
                else
                {
                    result = ParseStackup(File.ReadAllText(path));
                }
            }
            catch
            {
                result = null;
            }
            return result;
        }
        /// <summary>
        /// Creates the storage folder if needed and replaces the whole file named after
        /// stackup.Name, returning its path. File system exceptions are not caught here.
        /// </summary>
        public static string WriteSaveData(Stackup stackup)
        {
            Directory.CreateDirectory(StoragePath);
            string path = GetStackupPath(stackup.Name);
            File.WriteAllText(path, SerializeStackup(stackup));
            return path;
        }
        /// <summary>
        /// Inserts or replaces one sheet in the named stackup and writes it back. The code argument
        /// is used only when no file exists yet; an existing stackup keeps its stored Code.
        /// </summary>
        public static string SaveRecord(string name, Sheet sheet, string code)
        {
            ToleranceMatcher matcher = new ToleranceMatcher();
            matcher.Target = sheet;
            // Unlike LoadStackup, a stored file that cannot be read or parsed stops the save, so
            // its sheets are not overwritten by a new stackup.
            string path = GetStackupPath(name);
            Stackup stackup = File.Exists(path) ? ParseStackup(File.ReadAllText(path)) ?? throw new InvalidDataException() : null;
            // A new stackup takes the requested name, so WriteSaveData writes to the same path
            // that was checked above.
            if (stackup == null)
            {
                stackup = new Stackup
                {
                    Name = name,
                    Code = code
                };
            }
            // Every stored sheet that the matcher considers equal to the new one is removed before
            // the new one is added, so saving the same reading twice leaves one sheet. The list is
            // then re-sorted by GetReadingValue; OrderBy is stable, so sheets with equal values
            // keep their prior order.
            stackup.Sheets.RemoveAll(new Predicate<Sheet>(matcher.Matches));
            stackup.Sheets.Add(matcher.Target);
            stackup.Sheets = stackup.Sheets.OrderBy(new Func<Sheet, double>(CachedDelegates.Instance.GetReadingValue)).ToList<Sheet>();
            return WriteSaveData(stackup);
        }
        /// <summary>
        /// Writes five fields per unit. ComponentFromMap reads the same keys back, so a key changed
        /// here must change there too.
        /// </summary>
        private static Dictionary<string, object> ComponentToMap(UnitCatalog unit)
        {
            Dictionary<string, object> res = new Dictionary<string, object>();
            res[Resources.Strings.PrefixKey()] = unit.Prefix;
            res[Resources.Strings.SymbolKey()] = unit.Symbol;
            res[Resources.Strings.CaptionKey()] = unit.Caption;
            res[Resources.Strings.InfoKey()] = unit.Tooltip;
            res[Resources.Strings.ShortNameKey()] = unit.ShortName;
            return res;
        }
        /// <summary>
        /// Rebuilds a unit from a parsed JSON object. Anything that is not a dictionary, or has an
        /// empty prefix, gives null, which the callers then drop with their null filters. ShortName
        /// falls back to the legacy key when the current key is empty, so files written with either
        /// key load.
        /// </summary>
        private static UnitCatalog ComponentFromMap(object source)
        {
            TextValues reader = default(TextValues);
            reader.Values = (source as Dictionary<string, object>);
            UnitCatalog result;
            if (reader.Values == null)
            {
                result = null;
            }
            else
            {
                if (GetTextValue(Resources.Strings.PrefixKey(), ref reader).Length == 0)
                {
                    result = null;
                }
                else
                {
                    result = new UnitCatalog
                    {
                        Prefix = GetTextValue(Resources.Strings.PrefixKey(), ref reader),
                        Symbol = UnitCatalog.ClassifyUnit(GetTextValue(Resources.Strings.SymbolKey(), ref reader)),
                        Caption = GetTextValue(Resources.Strings.CaptionKey(), ref reader),
                        Tooltip = GetTextValue(Resources.Strings.InfoKey(), ref reader),
                        ShortName = ((GetTextValue(Resources.Strings.ShortNameKey(), ref reader).Length > 0) ? GetTextValue(Resources.Strings.ShortNameKey(), ref reader) : GetTextValue(Resources.Strings.LegacyShortNameKey(), ref reader))
                    };
                }
            }
            return result;
        }
        public static string SerializeStackup(Stackup stackup)
        {
            Dictionary<string, object> root = new Dictionary<string, object>();
            root[Resources.Strings.NameKey()] = stackup.Name;
            root[Resources.Strings.CodeKey()] = stackup.Code;
            root[Resources.Strings.TitleKey()] = stackup.Title;
            // IsSymmetric is written as a JSON boolean; ParseStackup accepts only a boolean true
            // there.
            root[Resources.Strings.SymmetricKey()] = stackup.IsSymmetric;
            root[Resources.Strings.VersionKey()] = stackup.Version;
            root[Resources.Strings.NotesKey()] = stackup.Notes;
            // The top-level InfoKey holds the format version. It shares its name with the unit
            // tooltip key but lives in a different dictionary. ParseStackup does not read it
            // back.
            root[Resources.Strings.InfoKey()] = Resources.Strings.FormatVersion();
            // Units are written through ComponentToMap and sheets through BuildPayloadDictionary,
            // each as an array so ParseStackup can read them back as object arrays.
            root[Resources.Strings.SequencesKey()] = (from unit in stackup.Sequences
                                                    select ComponentToMap(unit)).ToArray<Dictionary<string, object>>();
            // The sheet payload must use the thickness, overrides, labels and items keys that
            // ParseStackup reads.
            root[Resources.Strings.SheetsKey()] = (from sheet in stackup.Sheets
                                                 select CachedDelegates.Instance.BuildPayloadDictionary(sheet)).ToArray<object>();
            return new JsonSerializer().Serialize(root);
        }
        public static Stackup ParseStackup(string json)
        {
            // Deserialize exceptions propagate to the caller, and LoadStackup catches them. A
            // root that is not an object gives null.
            Dictionary<string, object> dictionary = new JsonSerializer().Deserialize(json) as Dictionary<string, object>;
            Stackup result;
            if (dictionary == null)
            {
                result = null;
            }
            else
            {
                Stackup res = new Stackup
                {
                    Name = GetDictionaryText(dictionary, Resources.Strings.NameKey()),
                    Code = GetDictionaryText(dictionary, Resources.Strings.CodeKey()),
                    Title = GetDictionaryText(dictionary, Resources.Strings.TitleKey()),
                    Version = GetDictionaryText(dictionary, Resources.Strings.VersionKey()),
                    Notes = GetDictionaryText(dictionary, Resources.Strings.NotesKey())
                };
                object obj2;
                // Only an actual true boolean sets the flag; a missing key, a string or a number
                // gives false.
                res.IsSymmetric = (dictionary.TryGetValue(Resources.Strings.SymmetricKey(), out obj2) && obj2 is bool && (bool)obj2);
                object obj3;
                if (dictionary.TryGetValue(Resources.Strings.SequencesKey(), out obj3))
                {
                    object[] array = obj3 as object[];
                    if (array != null)
                    {
                        res.Sequences = (from item in array
                                         select ComponentFromMap(item)).Where(new Func<UnitCatalog, bool>(CachedDelegates.Instance.IsNotNullItem)).ToList<UnitCatalog>();
                    }
                }
                object obj5;
                if (dictionary.TryGetValue(Resources.Strings.SheetsKey(), out obj5))
                {
                    object[] array2 = obj5 as object[];
                    if (array2 != null)
                    {
                        // Entries that are not objects are skipped. A sheet is dropped, together
                        // with its overrides, labels and items, when ToNumber gives null for its
                        // thickness or the value is zero or negative. Example: a thickness of 0 or
                        // -1 drops the sheet.
                        foreach (Dictionary<string, object> dictionary2 in array2.OfType<Dictionary<string, object>>())
                        {
                            object thickness;
                            dictionary2.TryGetValue(Resources.Strings.ThicknessKey(), out thickness);
                            double? num = ResponseParser.ToNumber(thickness);
                            if (num != null)
                            {
                                double value = num.GetValueOrDefault();
                                if (!(value <= 0.0))
                                {
                                    Sheet sheet = new Sheet
                                    {
                                        Thickness = num.Value
                                    };
                                    object obj7;
                                    Dictionary<string, object> dictionary3;
                                    if (dictionary2.TryGetValue(Resources.Strings.OverridesKey(), out obj7))
                                    {
                                        dictionary3 = (obj7 as Dictionary<string, object>);
                                        if (dictionary3 != null)
                                        {
                                            foreach (KeyValuePair<string, object> entry in dictionary3)
                                            {
                                                // Whatever ToNumber returns is stored, including
                                                // null for values it cannot read. ApplyBonuses later
                                                // ignores null and non-positive entries.
                                                sheet.Overrides[entry.Key] = ResponseParser.ToNumber(entry.Value);
                                            }
                                        }
                                    }
                                    object obj9;
                                    if (dictionary2.TryGetValue(Resources.Strings.LabelsKey(), out obj9))
                                    {
                                        dictionary3 = (obj9 as Dictionary<string, object>);
                                        if (dictionary3 != null)
                                        {
                                            foreach (KeyValuePair<string, object> keyValuePair in dictionary3)
                                            {
                                                // A null label becomes empty text, which
                                                // ApplyBonuses shows as DefaultOverrideNote. Other
                                                // values are converted to text with the invariant
                                                // culture, so a numeric label reads the same on any
                                                // locale.
                                                sheet.Labels[keyValuePair.Key] = ((keyValuePair.Value == null) ? Resources.Strings.EmptyText() : Convert.ToString(keyValuePair.Value, InvariantCulture));
                                            }
                                        }
                                    }
                                    object obj11;
                                    if (dictionary2.TryGetValue(Resources.Strings.ItemsKey(), out obj11))
                                    {
                                        object[] array3 = obj11 as object[];
                                        if (array3 != null)
                                        {
                                            sheet.Items = (from item in array3
                                                           select ComponentFromMap(item)).Where(new Func<UnitCatalog, bool>(CachedDelegates.Instance.IsNotNullItemAlt)).ToList<UnitCatalog>();
                                        }
                                    }
                                    // Sheets keep the file's order here; SaveRecord sorts them by
                                    // reading value before writing.
                                    res.Sheets.Add(sheet);
                                }
                            }
                        }
                    }
                }
                result = res;
            }
            return result;
        }
    }
}
