/*
 * Mutable state for one evaluation: scalar inputs plus case-insensitive dictionaries of variables,
 * messages and flags, and a list of layers. Clone gives a copy whose collections can be changed
 * without touching the source.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Charting
{
    internal sealed class EvaluationContext
    {
        public string Name = Resources.Strings.q();
        public string Code = Resources.Strings.q();
        public string Type = Resources.Strings.Bmf();
        public double Value;
        public bool IsSet;
        public string Mode = Resources.Strings.asi();
        public string Source = Resources.Strings.q();
        public string Notes = Resources.Strings.q();
        public double Weight;
        public Dictionary<string, double> Variables = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

        public Dictionary<string, string> Messages = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public List<UnitCatalog> Layers = new List<UnitCatalog>();
        public Dictionary<string, bool> Flags = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A missing name returns 0.0, which can't be told apart from a stored zero; a null name
        /// throws, as Dictionary.TryGetValue does.
        /// </summary>
        public double GetVariable(string name)
        {
            if (!this.Variables.TryGetValue(name, out double value))
            {
                return 0.0;
            }

            return value;
        }

        public bool HasErrors
        {
            get
            {
                // True when any message value equals Resources.Strings.Bqo() under ordinal
                // comparison; the case-insensitive comparer applies only to keys, not values.
                return this.Messages.Values.Any(message => message == Resources.Strings.Bqo());
            }
        }

        public EvaluationContext Clone()
        {
            // MemberwiseClone copies the scalars but shares the collections, so each collection is
            // rebuilt below. Passing the comparer keeps the copies case-insensitive; a dictionary
            // copied without it would use the default case-sensitive comparer.
            EvaluationContext context = (EvaluationContext)MemberwiseClone();
            context.Variables = new Dictionary<string, double>(this.Variables, StringComparer.OrdinalIgnoreCase);
            context.Messages = new Dictionary<string, string>(this.Messages, StringComparer.OrdinalIgnoreCase);
            context.Flags = new Dictionary<string, bool>(this.Flags, StringComparer.OrdinalIgnoreCase);

            // Each layer becomes a new UnitCatalog built from the six properties listed, so edits
            // to the clone's layers don't reach the original.
            context.Layers = this.Layers.Select(layer => new UnitCatalog
            {
                Prefix = layer.Prefix,
                Symbol = layer.Symbol,
                Caption = layer.Caption,
                Tooltip = layer.Tooltip,
                ShortName = layer.ShortName,
                IsDerived = layer.IsDerived
            }).ToList();

            return context;
        }
    }
}
