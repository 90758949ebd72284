using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Calculator;
using Geometry;
using Resources;

namespace AlvarixHydraulic.Pressure
{
    /// <summary>
    /// Adiciona os tubos selecionados ao sistema do elemento apontado: o tipo de sistema de
    /// tubulação desse elemento passa para eles. A escolha, a confirmação e a troca são as da
    /// ferramenta do assistente que atribui sistemas.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    internal class PipeSystemAssignCommand : ExternalCommandBase
    {
        protected override string GetCommandName() => Strings.CH();

        protected override Result ExecuteCore(UIDocument uiDocument, Document document)
        {
            Element reference = ConnectorHelpers.PickElement(uiDocument, new ConnectorHelpers.ConnectorSelectionFilter(element => GetSystemType(document, element) != null), GetCommandName(), out XYZ pickedPoint);
            if (reference == null)
                return Result.Cancelled;

            // The type is named, and the tool resolves the name back to exactly one type.
            var args = new Dictionary<string, object> { { Strings.Cxd(), GetSystemType(document, reference).Name } };
            return RunAssistantTool(uiDocument, Strings.CxC(), args);
        }

        /// <summary>
        /// A pipe carries its type in its parameter; a fitting or equipment through the piping
        /// systems of its connectors. Null when the element has none.
        /// </summary>
        private static PipingSystemType GetSystemType(Document document, Element element)
        {
            ElementId typeId = element.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM)?.AsElementId();
            if (typeId != null && document.GetElement(typeId) is PipingSystemType own)
                return own;
            return PipeSystemTable.GetMepSystems(element).OfType<PipingSystem>()
                .Select(system => document.GetElement(system.GetTypeId()))
                .OfType<PipingSystemType>()
                .FirstOrDefault();
        }
    }
}
