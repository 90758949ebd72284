/*
 * Saves each element's graphic overrides in a view before they are recolored, and puts them back
 * later. Remember stores a copy under a key built from the document path, title, view id and
 * element id. It skips this when an entry already exists or when the current override already
 * carries a recognized color. Recall returns that copy and removes it. ClearColorOverrides scans
 * the listed categories in a view and resets each element whose override shows a recognized color,
 * using the recalled copy or an empty override. The static dictionary is shared by all calls, so
 * Remember has to run before coloring for the earlier look to come back.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Calculator;
using Strings = Resources.Strings;

namespace Catalog
{
    internal static class OverrideCache
    {
        private static readonly Dictionary<string, OverrideGraphicSettings> Originais = new();

        /// <summary>
        /// Only these categories are scanned by ClearColorOverrides; colored elements of any other
        /// category keep their overrides.
        /// </summary>
        private static readonly BuiltInCategory[] CatsColorir =
        {
            BuiltInCategory.OST_Rooms, BuiltInCategory.OST_MechanicalEquipment,
            BuiltInCategory.OST_MechanicalEquipmentSet, BuiltInCategory.OST_PlumbingFixtures,
            BuiltInCategory.OST_DuctCurves, BuiltInCategory.OST_FlexDuctCurves,
            BuiltInCategory.OST_DuctTerminal, BuiltInCategory.OST_DuctAccessory,
            BuiltInCategory.OST_DuctFitting, BuiltInCategory.OST_DuctInsulations,
            BuiltInCategory.OST_DuctLinings, BuiltInCategory.OST_MechanicalInsulation,
            BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_FlexPipeCurves,
            BuiltInCategory.OST_PipeAccessory, BuiltInCategory.OST_PipeFitting,
            BuiltInCategory.OST_PipeInsulations, BuiltInCategory.OST_PipingSystem
        };

        /// <summary>
        /// The path and title keep documents apart, so the same element id in the same view of
        /// another document gets its own entry.
        /// </summary>
        private static string Chave(Document doc, View view, ElementId id)
            => doc.PathName + Strings.RT() + doc.Title + Strings.RT() + view.Id.Value.ToString() + Strings.RT() + id.Value.ToString();

        internal static bool HasColorOverride(OverrideGraphicSettings ogs)
        {
            if (ogs == null)
            {
                return false;
            }

            var linha = ogs.ProjectionLineColor;
            var face = ogs.SurfaceForegroundPatternColor;
            // Either the projection line color or the surface foreground color counts, but only
            // when it is valid and its RGB matches a combination that ReportBuilder.HasKnownCombo
            // accepts; any other color makes this return false.
            return (linha != null && linha.IsValid && ReportBuilder.HasKnownCombo(linha.Red, linha.Green, linha.Blue))
                || (face != null && face.IsValid && ReportBuilder.HasKnownCombo(face.Red, face.Green, face.Blue));
        }

        internal static void Remember(Document doc, View view, ElementId id)
        {
            var c = Chave(doc, view, id);
            if (Originais.ContainsKey(c))
            {
                return; // o que veio da execução anterior já é o original
            }

            var atual = view.GetElementOverrides(id);
            if (HasColorOverride(atual))
            {
                return; // superfície já coberta pelo desenho também vale como "nossa"
            }

            // The copy constructor keeps the stored value apart from later changes to the view's
            // override.
            Originais[c] = new OverrideGraphicSettings(atual);
        }

        internal static OverrideGraphicSettings Recall(Document doc, View view, ElementId id)
        {
            var c = Chave(doc, view, id);
            if (!Originais.TryGetValue(c, out var ogs))
            {
                // Null makes ClearColorOverrides fall back to an empty override.
                return null;
            }

            Originais.Remove(c); // restauração é uma vez só (consome o registro)
            return ogs;
        }

        /// <summary>Devolve a aparência original a toda a vista: trechos, conexões, hidrômetros,
        /// ambientes e terminais. Retorna quantos elementos teve cor tirada.</summary>
        internal static int ClearColorOverrides(Document doc, View view)
        {
            int n = 0;
            if (view == null || view.IsTemplate)
            {
                return 0;
            }

            foreach (var cat in CatsColorir)
            {
                List<Element> elems;
                try
                {
                    elems = new FilteredElementCollector(doc, view.Id)
                        .OfCategory(cat)
                        .WhereElementIsNotElementType()
                        .ToList();
                }
                catch
                {
                    // A category that fails to collect is skipped, and the remaining categories
                    // are still processed.
                    continue;
                }

                foreach (var e in elems)
                {
                    try
                    {
                        if (!HasColorOverride(view.GetElementOverrides(e.Id)))
                        {
                            continue; // nunca criou override aqui: não toca
                        }

                        // An empty OverrideGraphicSettings clears every override on the element,
                        // not only the color.
                        view.SetElementOverrides(e.Id, Recall(doc, view, e.Id) ?? new OverrideGraphicSettings());
                        n++;
                    }
                    catch
                    {
                    }
                }
            }

            return n;
        }
    }
}
