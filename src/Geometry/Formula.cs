/*
 * Turns formula templates into text or numbers. Substitute, ExtractValues and ExtractBracketNames
 * each scan a template from left to right for {n} literals and [code] names. Evaluate hands the
 * text and a variable dictionary to a fresh Parser and then checks that nothing is left over.
 * Parser is a recursive descent reader whose three levels, ParseSum over ParseProduct over
 * ParseFactor, share one Position cursor, so each call starts where the previous one stopped.
 * Every number is parsed with the invariant culture, so '.' is the decimal separator whatever the
 * thread's culture is.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Geometry
{
    /// <summary>
    /// Evaluación de fórmulas de texto: aritmética (+ - * /), paréntesis,
    /// valores {n}, variables [código] y funciones condicionales.
    /// </summary>
    internal static class Formula
    {
        /// <summary>
        /// Shared by every double.Parse in this class, so "2.5" reads as two and a half even under
        /// a culture that uses a comma.
        /// </summary>
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        /// <summary>
        /// Expande una plantilla de texto: quita los corchetes de los [códigos]
        /// y formatea los {valores} con el formateador dado o, si no hay,
        /// con Quantity.FormatValue.
        /// </summary>
        public static string Substitute(string texto, Func<double, string> valor = null)
        {
            // A null template is treated as that resource text instead of throwing.
            string plantilla = texto ?? Resources.Strings.q();
            var resultado = new StringBuilder();
            for (int i = 0; i < plantilla.Length; i++)
            {
                char x = plantilla[i];
                switch (x)
                {
                    // Only the bracket characters are dropped and the code between them is copied
                    // through, so "[ab]+{2}" becomes "ab+" followed by the formatted 2.
                    case '[': continue;
                    case ']': continue;
                }
                if (x == '{')
                {
                    // Every '{' needs a later '}'. If there is none, IndexOf gives -1, the
                    // Substring length goes negative and the call throws.
                    int fin = plantilla.IndexOf('}', i);
                    // The text between the braces must be a plain number, or double.Parse throws
                    // FormatException.
                    double vl = double.Parse(plantilla.Substring(i + 1, fin - i - 1), Invariant);
                    resultado.Append(valor != null ? valor(vl) : Quantity.FormatValue(vl));
                    // The loop's own i++ then moves past the '}' itself.
                    i = fin;
                }
                else
                {
                    resultado.Append(x);
                }
            }
            return resultado.ToString();
        }

        /// <summary>
        /// Valores {n} referenciados en una plantilla, en orden de aparición con
        /// repetidos.
        /// </summary>
        public static List<double> ExtractValues(string texto)
        {
            // With a null template the result is an empty list and not an exception.
            var valores = new List<double>();
            if (texto == null) return valores;
            int inicio = 0, fin;
            while ((inicio = texto.IndexOf('{', inicio)) >= 0)
            {
                // As in Substitute, an unclosed '{' makes the Substring call throw, because fin is
                // -1.
                fin = texto.IndexOf('}', inicio);
                valores.Add(double.Parse(texto.Substring(inicio + 1, fin - inicio - 1), Invariant));
                // Scanning resumes after the '}', so "{1}+{2}*{1}" gives [1, 2, 1], duplicates
                // included.
                inicio = fin + 1;
            }
            return valores;
        }

        /// <summary>
        /// Identificador para un valor fijo: prefijo más el valor formateado,
        /// con el punto decimal y el signo sustituidos.
        /// </summary>
        public static string ToIdentifier(double valorHardcodeado)
            => Resources.Strings.CkK() + Quantity.FormatValue(valorHardcodeado).Replace('.', '_').Replace(Resources.Strings.pw(), Resources.Strings.Ckk());

        /// <summary>
        /// Returns the inner text only when the whole string is a single code in brackets with at
        /// least one character inside. "[ab]" gives "ab", while "[]", "ab" and "[a]b]" all give
        /// null, the last because its interior still holds a ']'.
        /// </summary>
        public static string UnwrapBrackets(string texto)
        {
            if (texto == null || texto.Length < 3
                || texto[0] != '[' || texto[texto.Length - 1] != ']')
                return null;
            string interior = texto.Substring(1, texto.Length - 2);
            return interior.IndexOfAny(new[] { '[', ']' }) < 0 ? interior : null;
        }

        /// <summary>
        /// Códigos de variable ([ ]) citados en una plantilla, únicos y en
        /// orden de aparición.
        /// </summary>
        public static List<string> ExtractBracketNames(string texto)
        {
            var nombres = new List<string>();
            if (texto == null) return nombres;
            int inicio = 0;
            while ((inicio = texto.IndexOf('[', inicio)) >= 0)
            {
                int fin = texto.IndexOf(']', inicio);
                if (fin < 0) break;
                string nombre = texto.Substring(inicio + 1, fin - inicio - 1);
                // A linear Contains check keeps the first occurrence only, so "[a]+[b]*[a]" gives
                // [a, b].
                if (!nombres.Contains(nombre)) nombres.Add(nombre);
                inicio = fin + 1;
            }
            return nombres;
        }

        /// <summary>
        /// Evalúa una fórmula con variables; lanza FormatException si la sintaxis
        /// no encaja, KeyNotFoundException si cita una variable indisponible.
        /// </summary>
        public static double Evaluate(string formula, IDictionary<string, double> variables)
        {
            // Each call builds its own Parser, so Position never carries over between evaluations.
            // The variables dictionary is read only when a [code] is parsed.
            var parser = new Parser { Source = formula ?? Resources.Strings.q(), Variables = variables };
            double valor = parser.ParseSum();
            // ParseSum stops at the first character it cannot use. For "2 3" it returns 2 and
            // leaves "3", so a non-empty remainder after trailing whitespace raises
            // FormatException with the remainder and the whole formula.
            parser.SkipWhitespace();
            if (parser.Position < parser.Source.Length)
                throw new FormatException(Resources.Strings.CkL() + parser.Source.Substring(parser.Position) + Resources.Strings.Ckl() + formula);
            return valor;
        }

        /// <summary>
        /// Analizador recursivo descendente: expresiones aritméticas clásicas
        /// (+ - * /) más las expresiones condicionales.
        /// </summary>
        private sealed class Parser
        {
            /// <summary>
            /// Source and Variables are set once; Position is the only field that changes as
            /// parsing advances.
            /// </summary>
            public string Source;
            public int Position;
            public IDictionary<string, double> Variables;

            public void SkipWhitespace()
            {
                while (Position < Source.Length && char.IsWhiteSpace(Source[Position])) Position++;
            }

            /// <summary>
            /// Skips whitespace first and then consumes c only when it matches, leaving Position at
            /// the non-matching character otherwise.
            /// </summary>
            private bool Accept(char c)
            {
                SkipWhitespace();
                if (Position < Source.Length && Source[Position] == c)
                {
                    Position++;
                    return true;
                }
                return false;
            }

            /// <summary>
            /// expresión → término ((+|−) término)*
            /// </summary>
            public double ParseSum()
            {
                // The loop folds operands from the left, so "8-3-2" is (8-3)-2 = 3 and not 8-(3-2)
                // = 7.
                double valor = ParseProduct();
                while (true)
                {
                    if (Accept('+')) valor += ParseProduct();
                    else if (Accept('-')) valor -= ParseProduct();
                    else break;
                }
                return valor;
            }

            /// <summary>
            /// término → factor ((*|/) factor)*
            /// </summary>
            private double ParseProduct()
            {
                // Products are read below sums, so "2+3*4" gives 2 + 12 = 14.
                double valor = ParseFactor();
                while (true)
                {
                    if (Accept('*')) valor *= ParseFactor();
                    else if (Accept('/'))
                    {
                        double divisor = ParseFactor();
                        // A divisor within 1e-15 of zero throws DivideByZeroException instead of
                        // letting the division give infinity or NaN.
                        if (Math.Abs(divisor) < 1e-15) throw new DivideByZeroException();
                        valor /= divisor;
                    }
                    else break;
                }
                return valor;
            }

            /// <summary>
            /// factor → número | {número} | [código] | (expr) | unario | condicional
            /// </summary>
            private double ParseFactor()
            {
                SkipWhitespace();
                // Unary minus recurses into ParseFactor, so "--2" is 2 and "-2*3" is (-2)*3. A
                // sign therefore binds tighter than * and /.
                if (Accept('-')) return -ParseFactor();
                if (Accept('('))
                {
                    double v = ParseSum();
                    // A group must close with ')', so "(1+2" throws FormatException.
                    if (!Accept(')')) throw new FormatException(Resources.Strings.cOe());
                    return v;
                }
                if (Accept('{'))
                {
                    // The search starts after the '{' that Accept consumed, and the literal is
                    // everything up to the next '}', parsed as an invariant double.
                    int cl = Source.IndexOf('}', Position);
                    if (cl < 0) throw new FormatException(Resources.Strings.cOF());
                    double v = double.Parse(Source.Substring(Position, cl - Position), Invariant);
                    Position = cl + 1;
                    return v;
                }
                if (Accept('['))
                {
                    int cl = Source.IndexOf(']', Position);
                    if (cl < 0) throw new FormatException(Resources.Strings.cOf());
                    // The name is taken verbatim up to the next ']', spaces included, and must
                    // match a dictionary key exactly.
                    string nombre = Source.Substring(Position, cl - Position);
                    Position = cl + 1;
                    double v;
                    if (!Variables.TryGetValue(nombre, out v))
                        throw new KeyNotFoundException(Resources.Strings.oD() + nombre + Resources.Strings.cOG());
                    return v;
                }
                // función de dos operandos → 1.0 si ambos superan 0.5 en valor absoluto
                if (Position + 3 < Source.Length && Source.Substring(Position, 4) == Resources.Strings.cOg())
                {
                    Position += 4;
                    double izq = ParseSum();
                    if (!Accept(',')) throw new FormatException(Resources.Strings.cOH());
                    double der = ParseSum();
                    if (!Accept(')')) throw new FormatException(Resources.Strings.cOh());
                    // For example, arguments 1 and -2 give 1.0, and 1 and 0.4 give 0.0.
                    return Math.Abs(izq) > 0.5 && Math.Abs(der) > 0.5 ? 1.0 : 0.0;
                }
                // función de un operando → 0.0 si supera 0.5 en valor absoluto; 1.0 en otro caso
                if (Position + 3 < Source.Length && Source.Substring(Position, 4) == Resources.Strings.cOI())
                {
                    Position += 4;
                    double izq = ParseSum();
                    if (!Accept(')')) throw new FormatException(Resources.Strings.cOi());
                    // For example, 0.3 gives 1.0 and -2 gives 0.0.
                    return Math.Abs(izq) > 0.5 ? 0.0 : 1.0;
                }
                // condicional: (a, c, d) devuelve c si |a| > 0.5, d en otro caso;
                // (a<b, c, d) o (a>b, c, d) devuelve c si la relación se cumple, d en otro caso
                if (Position + 2 < Source.Length && Source.Substring(Position, 3) == Resources.Strings.Ckh())
                {
                    Position += 3;
                    double a = ParseSum();
                    SkipWhitespace();
                    if (Position < Source.Length && Source[Position] == ',')
                    {
                        Position++;
                        double caso = ParseSum();
                        if (!Accept(',')) throw new FormatException(Resources.Strings.cOJ());
                        double defecto = ParseSum();
                        if (!Accept(')')) throw new FormatException(Resources.Strings.cOj());
                        // For example, a = 0.2 selects defecto and a = -1 selects caso.
                        return Math.Abs(a) > 0.5 ? caso : defecto;
                    }
                    // At the end of the text op becomes ' ', which matches no case and reaches the
                    // FormatException below.
                    char op = Position < Source.Length ? Source[Position] : ' ';
                    switch (op)
                    {
                        case '<':
                        case '>':
                            Position++;
                            double b = ParseSum();
                            if (!Accept(',')) throw new FormatException(Resources.Strings.cOJ());
                            double d = ParseSum();
                            if (!Accept(',')) throw new FormatException(Resources.Strings.cOJ());
                            double e = ParseSum();
                            if (!Accept(')')) throw new FormatException(Resources.Strings.cOj());
                            // The comparison is strict, so with a = 3, '<' and b = 5 the result is
                            // d, while with a equal to b either operator gives e.
                            return (op == '<' ? a < b : a > b) ? d : e;
                    }
                    throw new FormatException(Resources.Strings.cOK());
                }
                // A bare number is a run of digits and dots with no sign or exponent; the sign
                // comes from the unary minus above.
                int i = Position;
                while (Position < Source.Length && (char.IsDigit(Source[Position]) || Source[Position] == '.')) Position++;
                // Anything else, such as a letter, throws FormatException with the unread text.
                if (i == Position) throw new FormatException(Resources.Strings.cOk() + Source.Substring(i) + Resources.Strings.RB());
                // A run like "1.2.3" is consumed whole and then rejected by double.Parse with
                // FormatException.
                return double.Parse(Source.Substring(i, Position - i), Invariant);
            }
        }
    }
}
