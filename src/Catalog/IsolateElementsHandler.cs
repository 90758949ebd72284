/*
 * Runs work that a caller queues on this handler. The caller sets the public fields and raises the
 * external event, and Revit then calls Execute on its API thread. Execute takes one branch in
 * priority order: a pending show or hide request, clearing overrides on the active document,
 * ending temporary hide/isolate, or selecting (and optionally isolating) the elements in
 * SelectedIds. ClearOverrides collects up to three distinct views and clears colour overrides in
 * them inside a single transaction, then reports through MessageCallback. Two static helpers walk
 * MEP connectors: one grows an id set with connected, keyword-matching family instances, and the
 * other lists pipe connections with system-type labels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Resources;

namespace Catalog
{
    internal sealed class IsolateElementsHandler : IExternalEventHandler
    {
        /// <summary>
        /// When true, the selection branch also temporarily isolates the selected elements in the
        /// active view.
        /// </summary>
        public bool IsolateElements;
        public bool ClearTemporaryView;
        /// <summary>
        /// Clears overrides on whatever document is active, without the TargetDocument match that
        /// requests need.
        /// </summary>
        public bool ProcessActiveDocument;
        /// <summary>
        /// These are one-shot requests. If both are set, show wins and hide is dropped, because
        /// both flags are reset together.
        /// </summary>
        public bool PendingShowRequest;
        public bool PendingHideRequest;
        public SettingsStore SettingsProvider;
        /// <summary>
        /// Pending requests run only when this is still valid and equal to the active document.
        /// </summary>
        public Document TargetDocument;
        public Action<string> MessageCallback;
        public const string PressureViewName = "ALVARIX - 3D Pressões";
        public string GetName() => Strings.BaC();

        public void Execute(UIApplication application)
        {
            try
            {
                UIDocument uiDocument = application.ActiveUIDocument;
                // Returning here, before the flags are reset, leaves pending requests queued for
                // the next raise.
                if (uiDocument == null) { return; }
                Document document = uiDocument.Document;
                View activeView = document.ActiveView;
                // The flags are copied and reset first, so a request that fails or is rejected
                // below is not replayed on the next raise.
                bool showRequest = PendingShowRequest, hideRequest = PendingHideRequest;
                PendingShowRequest = false;
                PendingHideRequest = false;
                if (showRequest || hideRequest)
                {
                    if (TargetDocument == null || !TargetDocument.IsValidObject || !TargetDocument.Equals(document))
                    {
                        string title = Strings.q();
                        // Reading Title can throw on a closing document, so any failure keeps the
                        // default text.
                        try { title = TargetDocument != null && TargetDocument.IsValidObject ? Strings.ame() + TargetDocument.Title + Strings.aMC() : Strings.q(); }
                        catch { }
                        MessageCallback?.Invoke(Strings.Bac() + title + Strings.BaD());
                        return;
                    }
                    if (showRequest) { Geometry.PressureAlvarixCommand.RunCalculation(application, TargetDocument, SettingsProvider, MessageCallback); }
                    else { ClearOverrides(document); }
                    return;
                }

                if (ProcessActiveDocument)
                {
                    ClearOverrides(uiDocument.Document);
                    return;
                }

                // A transaction is opened only when the view really is in temporary hide/isolate
                // mode. Otherwise nothing is written.
                if (ClearTemporaryView)
                {
                    if (activeView != null && activeView.IsInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate))
                    {
                        using (Transaction transaction = new Transaction(document, Strings.Bad()))
                        {
                            transaction.Start();
                            activeView.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
                            transaction.Commit();
                        }
                    }
                    return;
                }
                // Ids that no longer resolve are dropped. For example, SelectedIds {101, 102} with
                // 102 deleted gives [101], and an empty result stops here with a message.
                List<ElementId> ids = SelectedIds.Select(id => new ElementId(id)).Where(id => document.GetElement(id) != null).ToList();
                if (ids.Count == 0)
                {
                    Hydraulics.MessageDialog.ShowMessage(Strings.t(), Strings.BaE());
                    return;
                }
                if (IsolateElements && activeView != null)
                {
                    // Any isolation failure is swallowed, so selection and zoom below still
                    // happen.
                    try
                    {
                        using (Transaction transaction = new Transaction(document, Strings.Bae()))
                        {
                            transaction.Start();
                            // An existing isolation is ended first, so the new one starts from the
                            // view's normal visibility.
                            if (activeView.IsInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate))
                            {
                                activeView.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
                            }
                            // Elements already hidden in the view are left out. If IsHidden
                            // throws, the element is counted as visible.
                            List<ElementId> visibleIds = ids.Where(id =>
                            {
                                try { return !document.GetElement(id).IsHidden(activeView); }
                                catch { return true; }
                            }).ToList();
                            // If every selected element is hidden, the full list is isolated
                            // instead of an empty one.
                            activeView.IsolateElementsTemporary(visibleIds.Count > 0 ? visibleIds : ids);
                            transaction.Commit();
                        }
                    }
                    catch { }
                }
                // Selection is always applied, whether or not isolation ran or succeeded.
                uiDocument.Selection.SetElementIds(ids);
                try { uiDocument.ShowElements(ids); } catch { }
            }
            catch (Exception ex) { Hydraulics.MessageDialog.ShowMessage(Strings.t(), Strings.BaF() + ex.Message); }
        }
        public List<long> SelectedIds = new List<long>();
        public List<long> HiddenIds = new List<long>();
        /// <summary>
        /// A value of -1 (or any non-positive value) means no preferred view. Only positive ids are
        /// looked up.
        /// </summary>
        public long PreferredViewId = -1;

        private void ClearOverrides(Document document)
        {
            // A read-only document is reported and nothing is changed.
            if (document.IsReadOnly) { MessageCallback?.Invoke(Strings.Baf()); return; }
            List<View> views = new List<View>();

            // Deduplicates by Id and skips null, invalid and template views. The resulting order
            // is preferred view, active view, then the named 3D view.
            void AddView(View view)
            {
                try
                {
                    if (view != null && view.IsValidObject && !view.IsTemplate && !views.Any(v => v.Id == view.Id))
                    {
                        views.Add(view);
                    }
                }
                catch { }
            }

            try
            {
                if (PreferredViewId > 0)
                {
                    AddView(document.GetElement(new ElementId(PreferredViewId)) as View);
                }
            }
            catch { }
            AddView(document.ActiveView);
            try
            {
                // Takes the first non-template 3D view whose name matches, if there is one.
                AddView(new FilteredElementCollector(document).OfClass(typeof(View3D)).Cast<View3D>().FirstOrDefault(v => !v.IsTemplate && v.Name == Strings.Bak()));
            }
            catch { }
            int total = 0;
            List<string> viewNames = new List<string>();
            using (Transaction transaction = new Transaction(document, Strings.BaG()))
            {
                try
                {
                    transaction.Start();
                    foreach (View view in views)
                    {
                        int cleared = OverrideCache.ClearColorOverrides(document, view);
                        if (cleared > 0) { total += cleared; viewNames.Add(view.Name); }
                    }
                    // Commits only when something was cleared. Otherwise it rolls back, so an
                    // empty transaction is not kept.
                    if (total > 0) { transaction.Commit(); } else { transaction.RollBack(); }
                }
                catch (Exception ex)
                {
                    // Rolls back only if the transaction is still open, because a failure may come
                    // before Start or after Commit.
                    if (transaction.HasStarted() && !transaction.HasEnded()) { transaction.RollBack(); }
                    MessageCallback?.Invoke(Strings.Bag() + ex.Message);
                    return;
                }
            }
            // The message is sent even when total is 0, with an empty name list.
            MessageCallback?.Invoke(UiText.FormatPointCountMessage(total, viewNames));
        }

        /// <summary>
        /// Mutates ids in place. It follows each connected connector to family instances not yet in
        /// ids, and keeps an instance when it or its outermost SuperComponent matches a keyword,
        /// adding both. It then adds the subcomponents of everything added and returns how many new
        /// ids went into ids.
        /// </summary>
        private static int ExpandWithConnectedAssemblies(Document document, HashSet<long> ids)
        {
            string[] keywords = { Strings.BaH(), Strings.Bah(), Strings.BaI(), Strings.Bai(), Strings.aKU() };

            bool MatchesKeyword(FamilyInstance instance)
            {
                // Family name, type name and instance name are joined with a separator and
                // uppercased. Contains is ordinal, so each keyword must itself be uppercase to
                // match.
                string key = (instance.Symbol?.FamilyName + Strings.es() + instance.Symbol?.Name + Strings.es() + instance.Name).ToUpperInvariant();
                return keywords.Any(keyword => key.Contains(keyword));
            }

            HashSet<long> added = new HashSet<long>();
            foreach (long id in ids.ToList())
            {
                Element element = document.GetElement(new ElementId(id));
                ConnectorManager manager = null;
                try { manager = (element as MEPCurve)?.ConnectorManager ?? (element as FamilyInstance)?.MEPModel?.ConnectorManager; } catch { }
                if (manager == null) { continue; }
                foreach (Connector connector in manager.Connectors)
                {
                    try
                    {
                        if (!connector.IsConnected) { continue; }
                        foreach (Connector other in connector.AllRefs)
                        {
                            if (!(other.Owner is FamilyInstance instance) || ids.Contains(instance.Id.Value)) { continue; }
                            FamilyInstance root = instance;
                            // Climbs nested families to the outermost parent instance.
                            while (root.SuperComponent is FamilyInstance parent) { root = parent; }
                            if (!MatchesKeyword(instance) && !MatchesKeyword(root)) { continue; }
                            added.Add(instance.Id.Value);
                            added.Add(root.Id.Value);
                        }
                    }
                    catch { }
                }
            }
            // Iterates a copy, because adding subcomponents to the set while enumerating it would
            // throw.
            foreach (long id in added.ToList())
            {
                try
                {
                    if (document.GetElement(new ElementId(id)) is FamilyInstance instance)
                    {
                        foreach (ElementId subId in instance.GetSubComponentIds())
                        {
                            added.Add(subId.Value);
                        }
                    }
                }
                catch { }
            }
            // Removes ids the caller already had (for example, subcomponents already in ids), so
            // the count and the union reflect only new elements.
            added.ExceptWith(ids);
            ids.UnionWith(added);
            return added.Count;
        }

        /// <summary>
        /// Returns one (owner id, label) pair per connected piping reference, excluding the element
        /// itself, MEPSystem owners and reference-type connectors. An owner reached through several
        /// connectors appears more than once.
        /// </summary>
        private static List<KeyValuePair<long, string>> GetPipeConnections(Document document, long elementId)
        {
            List<KeyValuePair<long, string>> connections = new List<KeyValuePair<long, string>>();
            Element element = document.GetElement(new ElementId(elementId));
            ConnectorManager manager = null;
            try { manager = (element as MEPCurve)?.ConnectorManager ?? (element as FamilyInstance)?.MEPModel?.ConnectorManager; } catch { }
            if (manager == null) { return connections; }
            foreach (Connector connector in manager.Connectors)
            {
                try
                {
                    if (connector.Domain != Domain.DomainPiping || !connector.IsConnected) { continue; }
                    // If the system type can't be read, the label keeps the default text.
                    string systemType = Strings.q();
                    try { systemType = connector.PipeSystemType.ToString(); } catch { }
                    foreach (Connector other in connector.AllRefs)
                    {
                        try
                        {
                            if (other.Owner == null || other.Owner.Id.Value == elementId || other.Owner is MEPSystem || other.ConnectorType == ConnectorType.Reference) { continue; }
                            string label = systemType;
                            // The other connector's system type is appended after a separator when
                            // it can be read. Otherwise the label stays as this connector's type
                            // only.
                            try { label = label + Strings.es() + other.PipeSystemType.ToString(); } catch { }
                            connections.Add(new KeyValuePair<long, string>(other.Owner.Id.Value, label));
                        }
                        catch { }
                    }
                }
                catch { }
            }
            return connections;
        }
    }
}
