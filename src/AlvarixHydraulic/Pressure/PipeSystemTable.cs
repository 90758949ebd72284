/*
 * Lets the user pick an element that belongs to a pipe or duct system, deletes one chosen system
 * after a Yes/No confirmation, and logs what happened. GetMepSystems reads the systems on an
 * element's curve and connectors, and is used three times: as the pick filter, to take a snapshot
 * before deletion, and again after it. GetSystemElements gathers each system's members once, and
 * these lists are counted by category into QuantitySummary rows for ItemPickerForm. The same lists
 * are kept in a dictionary keyed by system Id, so the delete step and the log can go back to the
 * elements of whichever system was chosen. The deletion runs through TryRunInTransaction. The log
 * entry then compares the systems on the surviving elements with the snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Mechanical;
using Calculator;
using Geometry;
using Hydraulics;

namespace AlvarixHydraulic.Pressure
{
    /// <summary>
    /// Seleciona qualquer elemento de um sistema, coleta os sistemas relacionados e elimina,
    /// em uma única transação, o sistema escolhido, após confirmação.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    internal class PipeSystemTable : ExternalCommandBase
    {
        /// <summary>
        /// The result serves as the log entry name, and it is also appended to the confirmation
        /// dialog's title.
        /// </summary>
        protected override string GetCommandName() => Resources.Strings.CE();

        /// <summary>
        /// Coleta os sistemas de tubulação e de dutos relacionados ao elemento, sem repetição.
        /// </summary>
        internal static List<MEPSystem> GetMepSystems(Element element)
        {
            // Systems keep the order in which they are first found: the curve's own system comes
            // first, then each connector's system in the order GetPipeConnectors returns them.
            List<MEPSystem> systems = new List<MEPSystem>();
            // Reading MEPSystem can throw. The empty catch skips only this source, so the
            // connectors are still examined.
            try
            {
                if (element is MEPCurve curve && curve.MEPSystem != null)
                    AddSystem(curve.MEPSystem);
            }
            catch { }

            foreach (Connector connector in ConnectorHelpers.GetPipeConnectors(element))
            {
                // Each connector is guarded on its own, so one connector that throws does not stop
                // the rest.
                try
                {
                    if (connector.MEPSystem != null)
                        AddSystem(connector.MEPSystem);
                }
                catch { }
            }

            return systems;

            void AddSystem(MEPSystem system)
            {
                // Only piping and mechanical systems are kept. An element whose only systems are
                // of another kind gives an empty list, and the pick filter in ExecuteCore then
                // rejects it.
                if (!(system is PipingSystem) && !(system is MechanicalSystem)) return;
                // Duplicates are detected by Id, so a system reached both through the curve and
                // through a connector is listed only once.
                if (!systems.Any(s => s.Id == system.Id))
                    systems.Add(system);
            }
        }

        /// <summary>
        /// Coleta os elementos da rede e do próprio sistema, sem repetição e sem outros sistemas.
        /// </summary>
        internal static List<Element> GetSystemElements(Document document, MEPSystem system)
        {
            // visitedIds is shared by all three AddElements calls. An element that shows up in the
            // network and again in system.Elements is therefore kept once, at the position where
            // it was first seen.
            HashSet<Int64> visitedIds = new HashSet<Int64>();
            List<Element> collected = new List<Element>();

            // Each source has its own try, so if reading one network throws, the other sources are
            // still collected.
            try
            {
                PipingSystem pipingSystem = system as PipingSystem;
                if (pipingSystem != null) AddElements(pipingSystem.PipingNetwork);
            }
            catch { }

            try
            {
                MechanicalSystem mechanicalSystem = system as MechanicalSystem;
                if (mechanicalSystem != null) AddElements(mechanicalSystem.DuctNetwork);
            }
            catch { }

            try
            {
                // The system's own Elements are added last, and only members not already taken
                // from the network are added.
                AddElements(system.Elements);
            }
            catch { }

            return collected;

            void AddElements(ElementSet set)
            {
                if (set == null) return;
                foreach (Element item in set)
                {
                    // Nested MEPSystem items are left out. visitedIds.Add returns false for an Id
                    // that was already added, which filters out repeats.
                    if (item != null && !(item is MEPSystem) && visitedIds.Add(item.Id.Value))
                        collected.Add(item);
                }
            }
        }

        internal static string GetCategoryName(Element element)
        {
            try
            {
                if (element.Category != null)
                {
                    // The category Id is cast to the enum and returned as its name. An id with no
                    // matching enum member comes back as its numeric text.
                    BuiltInCategory category = (BuiltInCategory)element.Category.Id.Value;
                    return category.ToString();
                }
                // A missing category and any exception both produce the same fallback string.
                return Resources.Strings.q();
            }
            catch
            {
                return Resources.Strings.q();
            }
        }

        protected override Result ExecuteCore(UIDocument uiDoc, Document document)
        {
            // The filter calls GetMepSystems on every candidate under the cursor. As a result,
            // only elements that yield at least one piping or duct system can be picked.
            Element picked = ConnectorHelpers.PickElement(
                uiDoc,
                new ConnectorHelpers.ConnectorSelectionFilter(candidate => GetMepSystems(candidate).Count > 0),
                Resources.Strings.cqi(),
                out XYZ pickedPoint);
            if (picked == null) return Result.Cancelled;

            List<MEPSystem> systems = GetMepSystems(picked);
            // This is checked again on the element actually picked. An empty result is logged
            // together with the element's description.
            if (systems.Count == 0)
            {
                ConnectorHelpers.WriteLogEntry(GetCommandName(), Resources.Strings.cqJ()
                    + ConnectorHelpers.DescribeElement(picked));
                return Result.Cancelled;
            }

            // Coleta os elementos de cada sistema.
            Dictionary<Int64, List<Element>> elementsBySystem =
                new Dictionary<Int64, List<Element>>();
            // One summary is built per system. Its Key is the system Id value, which later selects
            // the element list in elementsBySystem and the ElementId to delete.
            List<QuantitySummary> summaries = new List<QuantitySummary>();
            foreach (MEPSystem system in systems)
            {
                List<Element> systemElements = GetSystemElements(document, system);
                elementsBySystem[system.Id.Value] = systemElements;
                QuantitySummary summary = new QuantitySummary
                {
                    Key = system.Id.Value,
                    Title = system.Name
                };
                try
                {
                    // Reading the system type is guarded. If it throws, Note and Code stay at
                    // whatever the summary already held.
                    Element systemType = document.GetElement(system.GetTypeId());
                    summary.Note = systemType?.Name ?? Resources.Strings.q();
                    if (systemType is PipingSystemType pipingType)
                        summary.Code = pipingType.SystemClassification.ToString();
                    else if (systemType is MechanicalSystemType mechanicalType)
                        summary.Code = mechanicalType.SystemClassification.ToString();
                }
                catch { }

                // Each element increments exactly one counter. Any classification that matches
                // none of the four compared strings is counted in ExtraCount.
                foreach (Element item in systemElements)
                {
                    string kind = PipeNetwork.ClassifyElement(GetCategoryName(item));
                    if (kind == Resources.Strings.zZ())
                        summary.SmallCount++;
                    else if (kind == Resources.Strings.aFy())
                        summary.MediumCount++;
                    else if (kind == Resources.Strings.aFZ())
                        summary.LargeCount++;
                    else if (kind == Resources.Strings.aFz())
                        summary.SpareCount++;
                    else
                        summary.ExtraCount++;
                }
                summaries.Add(summary);
            }

            QuantitySummary chosen;
            using (ItemPickerForm coletorDialogo = new ItemPickerForm(summaries))
            {
                // Closing the dialog without OK, or with no item selected, cancels before anything
                // changes.
                if (coletorDialogo.ShowDialog(new Win32WindowWrapper(uiDoc.Application.MainWindowHandle))
                        != DialogResult.OK || coletorDialogo.SelectedItem() == null)
                    return Result.Cancelled;
                chosen = coletorDialogo.SelectedItem();
            }

            // The default button is No, so simply confirming the dialog does not delete anything.
            MessageDialog confirmarDialogo = new MessageDialog(Resources.Strings.aFT() + GetCommandName())
            {
                MainInstruction = Resources.Strings.cqj() + chosen.Title + Resources.Strings.cqK(),
                MainContent = Resources.Strings.cqk() + chosen.Total.ToString() + Resources.Strings.cqL(),
                CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
                DefaultButton = TaskDialogResult.No
            };

            TaskDialogResult confirmar = confirmarDialogo.Show();

            if (confirmar != TaskDialogResult.Yes)
                return Result.Cancelled;

            // The snapshot lists every system on the chosen elements before deletion, and this
            // includes the chosen system itself.
            List<Element> chosenElements = elementsBySystem[chosen.Key];
            HashSet<Int64> systemsBefore = new HashSet<Int64>();
            foreach (Element item in chosenElements)
            {
                foreach (MEPSystem system in GetMepSystems(item))
                    systemsBefore.Add(system.Id.Value);
            }

            // The ElementId is rebuilt from the long key stored in the summary.
            ElementId systemId = new ElementId(chosen.Key);
            string errorMessage;
            // If the delete fails, the error text is logged and the command returns Failed without
            // reaching the comparison below.
            if (!TryRunInTransaction(document, () => document.Delete(systemId), out errorMessage))
            {
                ConnectorHelpers.WriteLogEntry(GetCommandName(), Resources.Strings.cql() + errorMessage);
                return Result.Failed;
            }

            // The system counts as deleted only if its Id no longer resolves in the document.
            bool deleted = document.GetElement(systemId) == null;

            List<Int64> systemsAfter = new List<Int64>();
            Dictionary<Int64, string> systemNames = new Dictionary<Int64, string>();
            int remainingCount = 0;
            foreach (Element item in chosenElements)
            {
                Element current = null;
                try
                {
                    // A wrapper invalidated by the delete is fetched again by Id. Elements removed
                    // together with the system resolve to null and are skipped, so remainingCount
                    // counts only survivors.
                    current = item.IsValidObject ? item : document.GetElement(item.Id);
                }
                catch { }

                if (current == null) continue;

                remainingCount++;
                foreach (MEPSystem system in GetMepSystems(current))
                {
                    // systemsAfter can repeat an id when several elements share a system. For each
                    // id, systemNames keeps the name read last.
                    systemsAfter.Add(system.Id.Value);
                    systemNames[system.Id.Value] = system.Name;
                }
            }

            // Each id returned here is looked up in systemNames, which is filled only from the
            // post-delete pass. Its name is wrapped between two copies of the same string.
            List<string> newSystemNames = PipeNetwork.ExcludeSelfAndKnown(systemsBefore, systemsAfter, chosen.Key)
                .Select(id => Resources.Strings.aMC() + systemNames[id] + Resources.Strings.aMC())
                .ToList();

            ConnectorHelpers.WriteLogEntry(GetCommandName(),
                PipeNetwork.FormatNodeLabel(chosen.Title, deleted, remainingCount,
                    newSystemNames));
            return Result.Succeeded;
        }
    }
}
