using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Calculator;
using Hydraulics;
using Resources;

namespace AlvarixHydraulic.Pressure
{
    /// <summary>
    /// Inclina os tubos escolhidos: a ponta alta fica e a baixa desce até a declividade pedida.
    /// O cálculo, a confirmação e a transação são os da ferramenta de declividade do assistente.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class PipeSlopeCommand : Geometry.ExternalCommandBase
    {
        /// <summary>
        /// As declividades padronizadas (%), as mesmas colunas das tabelas de RainwaterTables.
        /// </summary>
        private static readonly double[] Declividades = { 0.5, 1.0, 2.0, 4.0 };

        /// <summary>True: os tubos são apontados na vista em vez de lidos da seleção atual.</summary>
        protected virtual bool PicksElements() => false;

        /// <summary>True: a declividade da ventilação guardada nas preferências é usada sem perguntar.</summary>
        protected virtual bool SkipsDialog() => false;

        protected override string GetCommandName() => Strings.Cxe();

        protected override Result ExecuteCore(UIDocument uiDocument, Document document)
        {
            var settings = Calculator.Settings.Load();
            var args = new Dictionary<string, object>();

            // Esc while picking reaches ExternalCommandBase, which answers Cancelled.
            if (PicksElements())
            {
                IList<Reference> picked = uiDocument.Selection.PickObjects(ObjectType.Element, new ConnectorHelpers.ConnectorSelectionFilter(element => element is Pipe), GetCommandName());
                args[Strings.Cxa()] = picked.Select(reference => (object)document.GetElement(reference).Id.Value).ToArray();
            }

            double declividade;
            if (SkipsDialog())
            {
                declividade = settings.PrimaryScale;
            }
            else
            {
                double? escolhida = PerguntarDeclividade(settings.ScaleFactor);
                if (escolhida == null)
                    return Result.Cancelled;
                // The choice is remembered as the next default.
                declividade = escolhida.Value;
                settings.ScaleFactor = declividade;
                settings.Save();
            }
            args[Strings.CxG()] = declividade;

            return RunAssistantTool(uiDocument, Strings.Cxe(), args);
        }

        /// <summary>
        /// One command link per standard slope; the last one used is the default. Null when the
        /// dialog is closed without a choice.
        /// </summary>
        private double? PerguntarDeclividade(double ultima)
        {
            var dialog = new MessageDialog(Strings.aFT() + GetCommandName())
            {
                MainInstruction = GetCommandName(),
                CommonButtons = TaskDialogCommonButtons.Cancel,
                DefaultButton = TaskDialogResult.Cancel
            };
            for (int i = 0; i < Declividades.Length; i++)
            {
                dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1 + i, Declividades[i].ToString(CultureInfo.InvariantCulture) + " %");
                if (Declividades[i] == ultima)
                    dialog.DefaultButton = TaskDialogResult.CommandLink1 + i;
            }
            int escolha = dialog.Show() - TaskDialogResult.CommandLink1;
            return escolha >= 0 && escolha < Declividades.Length ? Declividades[escolha] : (double?)null;
        }
    }
}
