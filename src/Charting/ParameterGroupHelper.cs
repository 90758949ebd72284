/*
 * Applies one rule, described by a ColumnItem, to a parameter of a family edited through a Revit
 * FamilyManager. ApplyParameterRule finds the family parameter named by Name and then uses Code to
 * choose the action: regroup it by Kind, set a formula on the parameter named by Unit, or
 * associate it with a parameter of the linked rooms or the connector that the lk or fk lookups
 * return for Unit. Group keys are mapped to GroupTypeId values by ParseGroupType, and GetGroupName
 * maps them back through QueryHelpers.CanonicalNames. Failures are raised as
 * InvalidOperationException with German messages. No transaction is opened here, so the caller
 * must have one open.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Charting {
    internal static class ParameterGroupHelper {
        /// <summary>
        /// Raw built-in parameter ids, read from linked room elements and connectors in
        /// ApplyParameterRule.
        /// </summary>
        private const BuiltInParameter LinkedRoomParameter = (BuiltInParameter)(-1006205);
        private const BuiltInParameter ConnectorParameterA = (BuiltInParameter)(-1133415);
        private const BuiltInParameter ConnectorParameterB = (BuiltInParameter)(-1133401);

        /// <summary>
        /// Matching is exact and case-sensitive; null is treated as "" and, like any unknown key,
        /// yields null.
        /// </summary>
        public static ForgeTypeId ParseGroupType(string s) {
            switch ((s ?? "")) {
                case "tektonik":       return GroupTypeId.Geometry;
                case "reqwuyh":        return GroupTypeId.Constraints;
                case "mehwasiq":       return GroupTypeId.Mechanical;
                case "ilifwe":         return GroupTypeId.Plumbing;
                case "dezwtahip":      return GroupTypeId.Electrical;
                case "woxponiy":       return GroupTypeId.Visibility;
                case "alomutun":       return GroupTypeId.IdentityData;
                case "evedooh":        return GroupTypeId.Data;
                case "donitpaq":       return GroupTypeId.Materials;
                case "zhes":          return GroupTypeId.Text;
                case "seeyesro":       return GroupTypeId.General;
                case "balus":         return GroupTypeId.Construction;
                default:                    return null;
            }
        }
        /// <summary>
        /// Only names that appear in QueryHelpers.CanonicalNames can be returned; null or an
        /// unmatched id gives "".
        /// </summary>
        public static string GetGroupName(ForgeTypeId a) {
            if (a == null) return "";
            foreach (string n in QueryHelpers.CanonicalNames) {
                ForgeTypeId c = ParseGroupType(n);
                if (c != null && c == a) return n;
            }
            return "";
        }
        public static void SetParameterGroup(FamilyParameter p, string group) {
            ForgeTypeId t = ParseGroupType(group) ?? throw new InvalidOperationException("Unbekannte Parameter-Gruppe \"" + group + "\".");
            // Only InternalDefinition exposes SetGroupTypeId, so any other definition type is
            // rejected here.
            InternalDefinition d = p.Definition as InternalDefinition ?? throw new InvalidOperationException("Benutzerdefinierte Parameter lassen sich nicht in eine Gruppe verschieben.");
            d.SetGroupTypeId(t);
        }
        /// <summary>
        /// Tries the exact get_Parameter lookup first, then a case-insensitive scan, e.g. "breite"
        /// finds "Breite"; if several names differ only by case, the first one in fm.Parameters is
        /// returned.
        /// </summary>
        public static FamilyParameter FindFamilyParameter(FamilyManager fm, string n) {
            FamilyParameter p = fm.get_Parameter(n);
            if (p != null) return p;
            foreach (FamilyParameter q in fm.Parameters)
                if (string.Equals(q.Definition.Name, n, StringComparison.OrdinalIgnoreCase)) return q;
            return null;
        }
        public static void ApplyParameterRule(Document doc, FamilyManager fm, ColumnItem definedColumn, System.Func<string, IList<Element>> lk, System.Func<string, ConnectorElement> fk) {
            FamilyParameter p = FindFamilyParameter(fm, definedColumn.Name) ?? throw new InvalidOperationException("Der Parameter \"" + definedColumn.Name + "\" wurde in der Familie nicht gefunden.");
            switch (definedColumn.Code) {
                // The codes come from method calls rather than constants, so each case uses a var
                // pattern with a when guard instead of a constant label.
                case var code when code == Resources.Strings.yU():
                    SetParameterGroup(p, definedColumn.Kind);
                    break;
                case var code when code == Resources.Strings.BPR():
                    FamilyParameter l = FindFamilyParameter(fm, definedColumn.Unit) ?? throw new InvalidOperationException("Der Parameter \"" + definedColumn.Unit + "\" wurde in der Familie nicht gefunden.");
                    // Makes sure the family has a current type before SetFormula is called.
                    if (fm.CurrentType == null) fm.NewType("ELPEHEK_KOPPELUNG");
                    // An empty Kind is passed as null rather than as an empty string.
                    fm.SetFormula(l, string.IsNullOrEmpty(definedColumn.Kind) ? null : definedColumn.Kind);
                    break;
                case var code when code == Resources.Strings.Byd():
                    var lis = lk(definedColumn.Unit);
                    // A missing or empty room list fails before any association is made.
                    if (lis == null || lis.Count == 0) throw new InvalidOperationException("Die verknüpften Räume mit Nummer \"" + definedColumn.Unit + "\" wurden nicht gefunden.");

                    foreach (Element ru in lis) {
                        // A room without this parameter throws partway through, after the earlier
                        // rooms have already been associated with p.
                        Autodesk.Revit.DB.Parameter rp = ru.get_Parameter(LinkedRoomParameter) ?? throw new InvalidOperationException("Der verknüpfte Raum bietet keine zuordenbare Raum-Instanz.");
                        fm.AssociateElementParameterToFamilyParameter(rp, p);
                    }
                    break;
                case var code when code == Resources.Strings.Bze() || code == Resources.Strings.BzF():
                    ConnectorElement o = fk(definedColumn.Unit) ?? throw new InvalidOperationException("Das Objekt mit Nummer \"" + definedColumn.Unit + "\" wurde nicht gefunden.");
                    // The second sample line's code uses ConnectorParameterB, the first's ConnectorParameterA.
                    Autodesk.Revit.DB.Parameter ep = o.get_Parameter(definedColumn.Code == Resources.Strings.BzF() ? ConnectorParameterB : ConnectorParameterA);
                    // The message names which of the two connector values was missing.
                    if (ep == null) throw new InvalidOperationException("Das verknüpfte Objekt bietet den benötigten Parameter nicht: " + (definedColumn.Code == Resources.Strings.BzF() ? "zweiter Anschlusswert" : "erster Anschlusswert"));
                    fm.AssociateElementParameterToFamilyParameter(ep, p);
                    break;
                default:
                    throw new InvalidOperationException("Unbekannte Regel \"" + definedColumn.Code + "\".");
            }
        }
    }
}
