using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Calculator;
using Catalog;
using ALVARIX.Norralin.Pressao;

namespace Geometry
{
    /// <summary>
    /// Helpers de seleção e identidade dos pontos de referência.
    /// </summary>
    internal static class SelectionHelpers
    {
        // Categorias aceitas pelo filtro de seleção.
        private static readonly string[] AcceptedCategories =
        {
            Resources.Strings.yI(),
            Resources.Strings.yg(),
            Resources.Strings.aTg(),
            Resources.Strings.yd(),
            Resources.Strings.auv(),
            Resources.Strings.aFY()
        };

        #region Seleção dos Pontos de Referência

        /// <summary>
        /// Filtro do pick de referências: aceita só os elementos que passam em
        /// <see cref="HasPipingConnector"/>; referências nunca são aceitas.
        /// </summary>
        private sealed class ElementSelectionFilter : ISelectionFilter
        {
            private readonly bool isOrigin;

            /// <summary>
            /// The flag is kept per filter instance so the origin slot can accept one category that
            /// the other slots reject.
            /// </summary>
            public ElementSelectionFilter(bool origin) => isOrigin = origin;

            public bool AllowElement(Element e) => SelectionHelpers.HasPipingConnector(e, isOrigin);

            /// <summary>
            /// Only whole elements can be picked; face or edge references are always refused.
            /// </summary>
            public bool AllowReference(Reference r, XYZ p) => false;
        }

        /// <summary>
        /// Pick de elemento para o campo indicado.
        /// Retorna false se o usuário cancelou o pick.
        /// </summary>
        internal static bool PickElementForField(UIDocument uiDoc, PointSelection selection, CampoSelecao field)
        {
            string label = PointSelection.SlotLabels[(int)field];
            Reference reference;
            try
            {
                reference = uiDoc.Selection.PickObject(
                    ObjectType.Element,
                    new ElementSelectionFilter(field == CampoSelecao.Origem),
                    Resources.Strings.CQY() + label + Resources.Strings.CQy());
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return false;
            }

            if (reference == null)
                return false;

            Element element = uiDoc.Document.GetElement(reference);
            if (element == null)
                return false;

            // UniqueId is the lookup key that survives between sessions; Quantity keeps the
            // session Id value, which RefreshSelections updates later.
            selection.Assign(field, new SelectionEntry
            {
                Identifier = element.UniqueId,
                Quantity = element.Id.Value,
                Note = GetElementLabel(element)
            });
            return true;
        }

        /// <summary>
        /// Nome lógico do elemento para log: família + tipo, ou nome do elemento.
        /// </summary>
        internal static string GetElementLabel(Element e)
        {
            // Any exception while reading the symbol or the name falls back to the same default
            // label.
            try
            {
                if (e is FamilyInstance instance && instance.Symbol != null)
                    return instance.Symbol.FamilyName + Resources.Strings.IJ() + instance.Symbol.Name;
                return e.Name ?? Resources.Strings.q();
            }
            catch
            {
                return Resources.Strings.q();
            }
        }

        #endregion

        #region Validação e identidade

        /// <summary>
        /// Categoria aceita pelo pick e ao menos um conector do domínio de tubulação.
        /// </summary>
        internal static bool HasPipingConnector(Element e, bool isOrigin)
        {
            try
            {
                // Only family instances qualify; pipes, ducts and other non-instance elements are
                // always rejected.
                if (!(e is FamilyInstance instance) || e.Category == null)
                    return false;

                string categoryName = e.Category.BuiltInCategory.ToString();
                // The yF category is accepted only when picking the origin.
                if (!AcceptedCategories.Contains(categoryName) && !(isOrigin && categoryName == Resources.Strings.yF()))
                    return false;

                ConnectorManager manager = instance.MEPModel?.ConnectorManager;
                if (manager == null) return false;
                foreach (Connector connector in manager.Connectors)
                {
                    if (connector.Domain == Domain.DomainPiping)
                        return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Caminho do documento; sem caminho salvo, usa o título.
        /// </summary>
        internal static string GetDocumentPath(Document document)
        {
            string path = Resources.Strings.q();
            try { path = document.PathName ?? Resources.Strings.q(); }
            catch { }

            // An empty path, as for a document never saved, returns the prefixed title instead.
            if (path.Length <= 0)
                return Resources.Strings.CQZ() + document.Title;
            return path;
        }

        /// <summary>
        /// Re-resolve cada referência pelo UniqueId atualizando o Id de sessão e o nome lógico.
        /// Referências deletadas ou fora do filtro são removidas com aviso. Retorna true quando
        /// alguma referência foi removida ou atualizada.
        /// </summary>
        internal static bool RefreshSelections(Document document, PointSelection selection)
        {
            bool changed = false;
            // SlotLabels is indexed by (int)field, so it needs one label per enum value, in enum
            // order.
            foreach (CampoSelecao field in Enum.GetValues(typeof(CampoSelecao)))
            {
                SelectionEntry entry = selection[field];
                if (entry == null) continue;

                Element element = null;
                try { element = document.GetElement(entry.Identifier); }
                catch { element = null; }

                // The same filter as the pick runs here, so an element edited out of an accepted
                // category is also dropped.
                if (element == null || !HasPipingConnector(element, field == CampoSelecao.Origem))
                {
                    // The notes stay in the selection until TransferSelections moves them into the
                    // report.
                    selection.Notes.Add(Resources.Strings.CQz() + PointSelection.SlotLabels[(int)field] + Resources.Strings.eF()
                        + entry.Note + Resources.Strings.CqA() + entry.Quantity.ToString() + Resources.Strings.Cqa()
                        + (element == null ? Resources.Strings.Cqb() : Resources.Strings.CqB()) + Resources.Strings.CqC());
                    selection[field] = null;
                    changed = true;
                    continue;
                }

                long currentId = element.Id.Value;
                string currentLabel = GetElementLabel(element);
                // The session Id can change between openings even when the UniqueId matches, so
                // both Id and label are rechecked.
                if (currentId != entry.Quantity || currentLabel != entry.Note)
                {
                    entry.Quantity = currentId;
                    entry.Note = currentLabel;
                    changed = true;
                }
            }
            return changed;
        }

        /// <summary>
        /// Projeta a identidade resolvida para o relatório. As referências ausentes ficam
        /// nulas; os avisos acumulados na seleção são transferidos para o relatório.
        /// </summary>
        internal static void TransferSelections(Calculator.ReportBuilder report, PointSelection selection)
        {
            // A null selection leaves the report untouched.
            if (selection == null) return;
            report.MainId = selection[CampoSelecao.Origem]?.Quantity;
            report.PrefixId = selection[CampoSelecao.Passagem]?.Quantity;
            report.SuffixId = selection[CampoSelecao.Boiler]?.Quantity;
            report.Names.AddRange(selection.Notes);
            // The notes are cleared after the copy so the same warning is not reported twice.
            selection.Notes.Clear();
        }

        #endregion
    }
}
