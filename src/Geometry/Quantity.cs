/*
 * Pairs a number with an optional formula text, so a calculation carries both its result and how
 * it was obtained. Operators compute the value directly and build text only when an operand
 * already has text, so combining constants gives a plain constant. Adding zero and multiplying or
 * dividing by one return the other operand unchanged, which keeps texts from growing with no-op
 * terms. Max, Min and Select build conditional texts in the same way.
 */
using System;
using System.Globalization;

namespace Geometry
{
    /// <summary>
    /// Valor numérico opcionalmente acompañado de un texto de fórmula.
    /// Los operadores aritméticos combinan los textos automáticamente.
    /// </summary>
    internal readonly struct Quantity
    {
        public readonly double Value;
        public readonly string Expression;

        public Quantity(double valor, string texto) { Value = valor; Expression = texto; }

        /// <summary>
        /// A null Expression marks a plain constant. Every operator checks this to decide whether
        /// text must be built.
        /// </summary>
        public bool IsConstant => Expression == null;

        public static Quantity FromNumber(double valor) => new Quantity(valor, null);

        /// <summary>
        /// The value is stored as given; the formula text is wrapped but not evaluated here.
        /// </summary>
        public static Quantity FromExpression(string formula, double valor)
            => new Quantity(valor, Resources.Strings.qY() + formula + Resources.Strings.ss());

        /// <summary>
        /// Lets double literals mix into operator expressions, so q * 2.0 treats 2.0 as a textless
        /// constant.
        /// </summary>
        public static implicit operator Quantity(double valor) => FromNumber(valor);

        public string ToDisplayString() => Expression ?? FormatValue(Value);

        /// <summary>
        /// Rounds to four decimals before formatting, so 1.23456 prints from 1.2346. Any two values
        /// equal after rounding print the same.
        /// </summary>
        internal static string FormatValue(double valor)
            => Math.Round(valor, 4).ToString(Resources.Strings.jx(), Invariant);

        /// <summary>
        /// A constant is wrapped in resource delimiters; an expression is used as it stands.
        /// </summary>
        private string AsOperand() => Expression ?? Resources.Strings.BTU() + FormatValue(Value) + Resources.Strings.Ckg();

        private static Quantity Combine(Quantity a, Quantity b,
            double resultado, string simbolo, bool enFormula)
        {
            // Text is built when either side has an expression. Plus and minus pass enFormula as
            // true and use AsOperand, while times and divide pass false and use ToDisplayString.
            if (!a.IsConstant || !b.IsConstant)
                return new Quantity(resultado,
                    Resources.Strings.wL() + (enFormula ? a.AsOperand() : a.ToDisplayString()) + Resources.Strings.es()
                    + simbolo + Resources.Strings.es()
                    + (enFormula ? b.AsOperand() : b.ToDisplayString()) + Resources.Strings.dt());
            return FromNumber(resultado);
        }

        public static Quantity operator +(Quantity a, Quantity b)
        {
            // The shortcut returns a itself, expression included, so x + 0 keeps x's text
            // unchanged; zero means within 1e-12.
            if (b.IsConstant && Math.Abs(b.Value) < 1e-12) return a;
            if (a.IsConstant && Math.Abs(a.Value) < 1e-12) return b;
            return Combine(a, b, a.Value + b.Value, Resources.Strings.EL(), true);
        }

        public static Quantity operator -(Quantity a, Quantity b)
        {
            // Only a zero on the right is dropped, because 0 - x is not x.
            if (b.IsConstant && Math.Abs(b.Value) < 1e-12) return a;
            return Combine(a, b, a.Value - b.Value, Resources.Strings.pw(), true);
        }

        public static Quantity operator *(Quantity a, Quantity b)
        {
            // A constant within 1e-12 of one on either side returns the other operand untouched.
            if (b.IsConstant && Math.Abs(b.Value - 1.0) < 1e-12) return a;
            if (a.IsConstant && Math.Abs(a.Value - 1.0) < 1e-12) return b;
            return Combine(a, b, a.Value * b.Value, Resources.Strings.Brj(), false);
        }

        public static Quantity operator /(Quantity a, Quantity b)
        {
            if (b.IsConstant && Math.Abs(b.Value - 1.0) < 1e-12) return a;
            // Only a right-hand one is dropped. A zero divisor is not checked, so the value
            // follows IEEE rules and becomes infinity or NaN.
            return Combine(a, b, a.Value / b.Value, Resources.Strings.hM(), false);
        }

        public static Quantity operator -(Quantity a)
        {
            // Negating an expression wraps its text with a resource prefix and a closing suffix; a
            // constant just flips its value.
            if (!a.IsConstant) return new Quantity(-a.Value, Resources.Strings.CkH() + a.Expression + Resources.Strings.dt());
            return FromNumber(-a.Value);
        }

        /// <summary>
        /// The value comes from Math.Max alone. The text names each operand more than once, so long
        /// operands make it grow quickly.
        /// </summary>
        public static Quantity Max(Quantity a, Quantity b)
            => (a.IsConstant && b.IsConstant) ? FromNumber(Math.Max(a.Value, b.Value))
                : new Quantity(Math.Max(a.Value, b.Value),
                    Resources.Strings.Ckh() + a.AsOperand() + Resources.Strings.CkI() + b.AsOperand() + Resources.Strings.dr() + a.AsOperand() + Resources.Strings.dr() + b.AsOperand() + Resources.Strings.dt());

        public static Quantity Min(Quantity a, Quantity b)
            => (a.IsConstant && b.IsConstant) ? FromNumber(Math.Min(a.Value, b.Value))
                : new Quantity(Math.Min(a.Value, b.Value),
                    Resources.Strings.Ckh() + a.AsOperand() + Resources.Strings.Cki() + b.AsOperand() + Resources.Strings.dr() + a.AsOperand() + Resources.Strings.dr() + b.AsOperand() + Resources.Strings.dt());

        /// <summary>
        /// The value is picked now from condicion, but the text is always built, even when both
        /// branches are constants.
        /// </summary>
        public static Quantity Select(string etiqueta, bool condicion, Quantity siVerdadero, Quantity siFalso)
            => new Quantity(condicion ? siVerdadero.Value : siFalso.Value,
                Resources.Strings.CkJ() + etiqueta + Resources.Strings.Ckj()
                + siVerdadero.AsOperand() + Resources.Strings.dr() + siFalso.AsOperand() + Resources.Strings.dt());

        /// <summary>
        /// Prints the rounded value, followed by the expression text after a resource separator
        /// when one exists.
        /// </summary>
        public override string ToString() => FormatValue(Value) + (Expression == null ? Resources.Strings.q() : Resources.Strings.jo() + Expression);

        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
    }
}
