using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Catalog;
using Program.Tests.Common;
using RevitBridge;
using Xunit;

namespace Program.Tests.CatalogTests
{
    public class IsolateElementsTests
    {
        [Fact]
        public void The_results_window_selects_and_isolates_the_stored_elements()
        {
            var host = new Host();
            Pipe first = host.Pipe(0, 0, 0, 5, 0, 0);
            Pipe second = host.Pipe(5, 0, 0, 5, 5, 0);
            var handler = new IsolateElementsHandler { IsolateElements = true };
            // 999999 is not in the model, so only the first pipe ends up selected.
            handler.SelectedIds.AddRange(new[] { first.Id.Value, 999999L });

            Assert.Equal(ExternalEventRequest.Accepted, ExternalEvent.Create(handler).Raise());

            Assert.Equal(new[] { first.Id }, host.UIDocument.Selection.GetElementIds());
            View view = host.Document.ActiveView;
            Assert.True(view.IsInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate));
            Assert.True(second.IsHidden(view));

            // Raising the same handler again with this flag ends the temporary isolation.
            handler.ClearTemporaryView = true;
            ExternalEvent.Create(handler).Raise();
            Assert.False(view.IsInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate));
        }

        [Fact]
        public void Restore_colours_gives_back_only_the_overrides_the_calculation_applied()
        {
            var host = new Host();
            Pipe coloured = host.Pipe(0, 0, 0, 5, 0, 0);
            Pipe user = host.Pipe(5, 0, 0, 5, 5, 0);
            View view = host.Document.ActiveView;
            var userSettings = new OverrideGraphicSettings();
            userSettings.SetProjectionLineColor(new Color(10, 20, 30));
            // This colour is set on the view directly, not through the provider, so the provider
            // has no record of it.
            view.SetElementOverrides(user.Id, userSettings);

            // The calculation colours through the model port, which remembers the original.
            var provider = new RevitProvider(host.Document, "Pressão");
            // Colouring through the provider records the element's original look, so it can be
            // restored later.
            provider.GetActiveView().SetOverrides(coloured.Id.Value, new[] { 200, 0, 120 }, null);
            provider.CurrentTransaction.Commit();
            Assert.Equal(new[] { 200, 0, 120 }, provider.GetActiveView().GetProjectionLineColor(coloured.Id.Value));

            string message = null;
            var handler = new IsolateElementsHandler { ProcessActiveDocument = true, MessageCallback = text => message = text };
            ExternalEvent.Create(handler).Raise();

            // Only the provider's colour is removed; the colour the user set directly stays.
            Assert.Null(provider.GetActiveView().GetProjectionLineColor(coloured.Id.Value));
            Assert.Equal(new[] { 10, 20, 30 }, provider.GetActiveView().GetProjectionLineColor(user.Id.Value));
            // The count is 1 because only the one element the calculation coloured is restored.
            Assert.Equal(UiText.FormatPointCountMessage(1, new[] { view.Name }), message);
        }

        [Fact]
        public void Nothing_to_select_is_reported_and_a_read_only_document_is_left_alone()
        {
            var host = new Host();
            string message = null;
            var handler = new IsolateElementsHandler { ProcessActiveDocument = true, MessageCallback = text => message = text };
            // On a read-only document the handler changes nothing and only reports S.Baf().
            host.Document.IsReadOnly = true;
            ExternalEvent.Create(handler).Raise();
            Assert.Equal(Resources.Strings.Baf(), message);

            // A new handler has no stored ids, so there is nothing to show and the message starts
            // with S.Bac().
            handler = new IsolateElementsHandler { PendingShowRequest = true, MessageCallback = text => message = text };
            ExternalEvent.Create(handler).Raise();
            Assert.StartsWith(Resources.Strings.Bac(), message);
        }
    }
}
