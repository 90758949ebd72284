/*
 * A column definition: a text template, a label and delegates that decide whether the column
 * applies to an EvaluationContext and compute its value from it.
 */
using System;
using System.Text.RegularExpressions;

namespace Charting
{
    internal sealed class ColumnFormula
    {
        public string Id;
        public string Template;
        public string Label;
        public Func<double, double> Transform;
        public Func<EvaluationContext, bool> Condition;
        public Func<EvaluationContext, double> Evaluator;
        public bool IsVisible;
        public bool IsRequired;

        /// <summary>
        /// Applies two substring replacements that share one replacement string, then a
        /// regular-expression replacement over the result, and trims both ends; Template must be
        /// non-null.
        /// </summary>
        public string RenderTemplate
        {
            get
            {
                return Regex.Replace(this.Template
                    .Replace(Resources.Strings.gL(), Resources.Strings.aPf())
                    .Replace(Resources.Strings.hM(), Resources.Strings.aPf()), Resources.Strings.CKk(), Resources.Strings.q()).Trim();
            }
        }

        /// <summary>
        /// Evaluator wins when set, and its result is rounded to one decimal, e.g. 2.46 gives 2.5.
        /// Otherwise Transform gets context.Value and its result is not rounded, so one of the two
        /// delegates must be set.
        /// </summary>
        public double Evaluate(EvaluationContext context)
        {
            if (this.Evaluator != null)
            {
                return Math.Round(this.Evaluator(context), 1);
            }

            return this.Transform(context.Value);
        }

        /// <summary>
        /// A formula without a Condition applies to every context.
        /// </summary>
        public bool IsApplicable(EvaluationContext context)
        {
            return this.Condition == null || this.Condition(context);
        }

        public string Unit = Resources.Strings.ly();
    }
}
