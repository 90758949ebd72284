/*
 * Describes a component type through its column formulas, option lists and display defaults, with
 * delegates for behaviour that depends on the context. Option and name lookups fall back in turn
 * from a per-name delegate to the MaterialInfo catalog to this type's own defaults. GetValues
 * narrows the resolved options through ShapeBuilder2.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Charting
{
    internal sealed class ComponentType
    {
        public string Identifier;
        public string Title;
        public string Group;
        public string Unit = Resources.Strings.q();
        public Func<EvaluationContext, string[]> DefaultOptionsProvider = _ => Array.Empty<string>();
        public string[] EmptyOptions = Array.Empty<string>();

        public string[] DefaultOptions = new string[2]
        {
            Resources.Strings.Bmf(),
            Resources.Strings.Bme()
        };

        public List<ColumnFormula> Items = new List<ColumnFormula>();
        public string[] DefaultKeys = new string[1]
        {
            Resources.Strings.yx()
        };

        public string DefaultValue = Resources.Strings.Ckf();
        public string Hint = Resources.Strings.q();

        public bool IsEnabled;
        public string Category = Resources.Strings.CkG();

        public string Summary;

        public Func<EvaluationContext, ChartSettings> Resolver;

        public override string ToString()
        {
            return this.Title;
        }

        public ColumnFormula FindById(string id)
        {
            // Matches Id with ordinal, case-sensitive equality and returns the first hit, or null
            // when none matches.
            return this.Items.FirstOrDefault(item => item.Id == id);
        }

        public IEnumerable<ColumnFormula> GetApplicable(EvaluationContext context)
        {
            // Lazy: the Condition delegates run each time the result is enumerated, against the
            // context passed here.
            return this.Items.Where(item => item.IsApplicable(context));
        }

        public string[] GetValues(string tipo, double size)
        {
            return ShapeBuilder2.FilterTagsByScale(tipo, size, this.GetOptions(tipo));
        }

        /// <summary>
        /// Resolution order is OptionsByName when it is set and returns non-null (an empty array is
        /// kept as is), then the Aliases of the entry MaterialInfo.Find returns, then
        /// DefaultOptions. A match on the entry keyed by Resources.Strings.yx() counts as no match.
        /// Catalog entries that set no Aliases yield an empty array rather than DefaultOptions.
        /// </summary>
        public string[] GetOptions(string tipo)
        {
            var func = this.OptionsByName;
            string[] array = func?.Invoke(tipo);
            if (array != null)
            {
                return array;
            }

            MaterialInfo tipo2 = MaterialInfo.Find(tipo);
            if (tipo2 != null && !(tipo2.Key == Resources.Strings.yx()))
            {
                return tipo2.Aliases;
            }

            return this.DefaultOptions;
        }

        /// <summary>
        /// Uses the same catalog fallback as GetOptions without a delegate step; an unknown tipo or
        /// the yx() entry gives DefaultValue.
        /// </summary>
        public string GetDisplayName(string tipo)
        {
            MaterialInfo info = MaterialInfo.Find(tipo);
            if (info != null && !(info.Key == Resources.Strings.yx()))
            {
                return info.DisplayName;
            }

            return this.DefaultValue;
        }

        public Func<EvaluationContext, string[]> OptionsProvider;
        public Func<EvaluationContext, string> LabelProvider;
        public string Formula;
        public string Reference;
        public Dictionary<string, string> Aliases;
        public Func<EvaluationContext, bool> Filter;
        public Func<string, string[]> OptionsByName;
    }
}
