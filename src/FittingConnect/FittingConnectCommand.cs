/*
 * Lets the user rotate one unpinned family instance at a time about the axis of one of its pipe
 * connectors, and keeps doing so until they cancel. In each pass the user picks the instance, then
 * picks either a linked neighbour or the instance itself, and that second pick chooses the axis
 * connector. The user then enters an angle in a dialog. The links on the instance's other
 * connectors are recorded and disconnected, the instance is rotated inside one transaction, and
 * each recorded link is reconnected only if its two ends still line up within the distance and
 * angle tolerances. Links that could not be restored are written to the log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Calculator;
using Hydraulics;

namespace FittingConnect
{
    /// <summary>
    /// Comando: rodar um elemento e religar os seus ramais.
    /// Loop: seleciona o elemento a rodar -> seleciona um elemento ligado a ele (ou o proprio)
    /// -> identifica o conector do elemento -> pergunta o angulo -> roda o elemento sobre o
    /// eixo desse conector -> religa os restantes ramais que ficaram alinhados.
    ///
    /// Esc no seletor ou cancelar o dialogo do angulo encerra o comando.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    internal class FittingConnectCommand : global::Geometry.ExternalCommandBase
    {
        /// <summary>
        /// This distance is in millimetres and is converted with MillimetersToFeet where it is used: 0.5 mm =
        /// about 0.00164 ft. The angle tolerance is passed to IsWithinCone unchanged.
        /// </summary>
        private const double ToleranciaDistancia = 0.5;
        private const double ToleranciaAngulo = 1d;

        /// <summary>
        /// This name is also the source label on every log entry written by ExecuteCore.
        /// </summary>
        protected override string GetCommandName() { return Resources.Strings.CB(); }

        protected override Result ExecuteCore(UIDocument u, Document d)
        {
            // The settings are loaded once, before the loop. Each angle the user enters is saved
            // back, so the next dialog receives the last angle entered.
            Calculator.Settings configuracao = Calculator.Settings.Load();
            // Counts the passes whose transaction completed, including those where some links
            // could not be restored.
            int sucessos = 0;

            while (true)
            {
                Element elemento = ConnectorHelpers.PickElement(
                    u,
                    new ConnectorHelpers.ConnectorSelectionFilter(x => x is FamilyInstance),
                    Resources.Strings.cog(),
                    out XYZ _);

                // A null pick ends the whole command, not just this pass.
                if (elemento == null) break; // Esc no seletor: encerra comando

                // A pinned element is logged and skipped, and the loop goes back to the first
                // pick.
                if (elemento.Pinned)
                {
                    ConnectorHelpers.WriteLogEntry(GetCommandName(), Resources.Strings.coH() + ConnectorHelpers.DescribeElement(elemento));
                    continue;
                }

                List<Connector> conectores = ConnectorHelpers.GetPipeConnectors(elemento);
                // Holds the owners of every connector linked to the element's pipe connectors,
                // plus the element itself. This limits the second pick to direct neighbours or the
                // element.
                List<long> idsPermitidos = new List<long>(conectores.SelectMany(x => ConnectorHelpers.GetLinkedConnectors(x)).Select(x => x.Owner.Id.Value).Distinct().ToList()) { elemento.Id.Value };

                Element vizinho = ConnectorHelpers.PickElement(
                    u,
                    new IdSelectionFilter(idsPermitidos),
                    Resources.Strings.coh(),
                    out XYZ ponto);

                if (vizinho == null) break;

                // This is null when no connector qualifies, or when the element itself was picked
                // with no click point and several candidates. The pass is logged and restarted.
                Connector conector = SelecionarConector(elemento, conectores, vizinho, ponto);
                if (conector == null)
                {
                    ConnectorHelpers.WriteLogEntry(GetCommandName(), Resources.Strings.coI());
                    continue;
                }

                // Describes the chosen connector's size and the owner of its first linked
                // connector, or uses the alternative text when the connector has no links.
                string descricao = Resources.Strings.aoh() + ConnectorHelpers.DescribeSize(conector) +
                                   (ConnectorHelpers.GetLinkedConnectors(conector).Count > 0 ? Resources.Strings.coJ() + ConnectorHelpers.DescribeElement(ConnectorHelpers.GetLinkedConnectors(conector)[0].Owner) : Resources.Strings.coi());

                double anguloGraus;
                using (var dlg = new RotationForm(ConnectorHelpers.DescribeElement(elemento), descricao, configuracao.ThresholdPercent))
                {
                    // Any result other than OK ends the command, even after earlier successful
                    // rotations.
                    if (dlg.ShowDialog(new Win32WindowWrapper(u.Application.MainWindowHandle)) != System.Windows.Forms.DialogResult.OK)
                        break;

                    anguloGraus = dlg.Value();
                }

                // The angle is saved before the zero check, so a zero entry is remembered too.
                configuracao.ThresholdPercent = anguloGraus;
                configuracao.Save();

                double angulo = VectorMath.NormalizeDegrees(anguloGraus);
                // An angle that normalises to zero skips the pass without opening a transaction.
                if (Math.Abs(angulo) < 1e-9)
                    continue;

                // These values are captured before rotating. The axis passes through this
                // connector's origin and runs along its Z direction, so the rotation leaves that
                // connector in place and its links are never disconnected.
                int connectorIdFixo = conector.Id;
                XYZ origem = conector.Origin;
                XYZ eixo = conector.CoordinateSystem.BasisZ;
                // These counters are reset each pass and filled by the closure below.
                int ok = 0;
                List<string> falhas = new List<string>();

                // This runs inside TryRunInTransaction. It records the links, disconnects them,
                // rotates, then reconnects the aligned links, updating ok and falhas as it goes.
                void _accao()
                {
                    // Guarda as ligacoes existentes dos outros conectores do elemento
                    // antes de desligar, para as restaurar depois da rotacao.
                    var ligacoesExistentes = new List<(int fromId, ElementId remoteOwnerId, int remoteConnectorId)>();
                    // The fixed connector is skipped because it does not move.
                    foreach (Connector mine in conectores)
                    {
                        if (mine.Id == connectorIdFixo)
                            continue;
                        foreach (Connector remote in ConnectorHelpers.GetLinkedConnectors(mine))
                            ligacoesExistentes.Add((mine.Id, remote.Owner.Id, remote.Id));
                    }

                    foreach (var ligacao in ligacoesExistentes)
                    {
                        // The connectors are looked up again by the stored ids. First throws if
                        // the id is missing, which makes the transaction call report an error.
                        Connector proprio = ConnectorHelpers.GetPipeConnectors(elemento).First(c => c.Id == ligacao.fromId);
                        Connector remoto = ConnectorHelpers.GetPipeConnectors(d.GetElement(ligacao.remoteOwnerId)).FirstOrDefault(c => c.Id == ligacao.remoteConnectorId);
                        if (remoto != null && proprio.IsConnectedTo(remoto))
                            proprio.DisconnectFrom(remoto);
                    }

                    // The axis runs from the origin one BasisZ length along the connector's Z
                    // direction. RotateElement takes radians, hence the conversion on the next
                    // line.
                    Line eixoRotacao = Line.CreateBound(origem, origem + eixo);
                    ElementTransformUtils.RotateElement(d, elemento.Id, eixoRotacao, VectorMath.DegreesToRadians(angulo));
                    // Regenerate() logo apos o rotate garante que as coordenadas dos
                    // conectores estao atualizadas.
                    d.Regenerate();

                    // Religa apenas os ramais que ficaram alinhados apos a rotacao.
                    double tolerancia = VectorMath.MillimetersToFeet(ToleranciaDistancia);
                    foreach (var ligacao in ligacoesExistentes)
                    {
                        // After Regenerate, this lookup returns the connector with its rotated
                        // origin and direction.
                        Connector proprio = ConnectorHelpers.GetPipeConnectors(elemento).First(c => c.Id == ligacao.fromId);
                        Element dono = d.GetElement(ligacao.remoteOwnerId);
                        // The remote owner may no longer exist; in that case the link counts as a
                        // failure.
                        Connector remoto = dono == null ? null : ConnectorHelpers.GetPipeConnectors(dono).FirstOrDefault(c => c.Id == ligacao.remoteConnectorId);
                        if (remoto != null && VectorMath.IsWithinCone(
                                ConnectorHelpers.PointToArray(proprio.Origin),
                                ConnectorHelpers.PointToArray(proprio.CoordinateSystem.BasisZ),
                                ConnectorHelpers.PointToArray(remoto.Origin),
                                ConnectorHelpers.PointToArray(remoto.CoordinateSystem.BasisZ),
                                tolerancia,
                                ToleranciaAngulo))
                        {
                            // An exception from ConnectTo is swallowed and the link falls through
                            // to the failure list. A successful connect skips that step through
                            // continue.
                            try
                            {
                                proprio.ConnectTo(remoto);
                                ok++;
                                continue;
                            }
                            catch
                            {
                            }
                        }

                        // A failure is described by its owner element, or by fallback text plus
                        // the raw id when the owner is gone.
                        falhas.Add(dono != null ? ConnectorHelpers.DescribeElement(dono) : Resources.Strings.sk() + ligacao.remoteOwnerId.Value.ToString());
                    }
                }

                // When the transaction call fails, its error text is logged and the pass is not
                // counted in sucessos.
                if (!TryRunInTransaction(d, _accao, out string erro))
                {
                    ConnectorHelpers.WriteLogEntry(GetCommandName(), Resources.Strings.coj() + erro);
                    continue;
                }

                sucessos++;

                // The log entry is written only when some link failed. It reports the normalised
                // angle, the count restored when above zero, and the list of failed owners.
                if (falhas.Count > 0)
                    ConnectorHelpers.WriteLogEntry(GetCommandName(),
                        Resources.Strings.coK() + angulo.ToString(Resources.Strings.Ly()) + Resources.Strings.cok() +
                        (ok > 0 ? Resources.Strings.KG() + ok.ToString() + Resources.Strings.coL() : Resources.Strings.q()) +
                        Resources.Strings.col() + falhas.Count.ToString() + Resources.Strings.coM() +
                        string.Join(Resources.Strings.com(), falhas));
            }

            // Cancelled is returned whenever no rotation completed, including when the user exits
            // on the first pick.
            return sucessos > 0 ? Result.Succeeded : Result.Cancelled;
        }

        /// <summary>
        /// Chooses the axis connector. When the element itself was picked, all its connectors are
        /// candidates; otherwise only those linked to the neighbour are. A single candidate wins
        /// regardless of the click. Without a click point, the neighbour case takes the first
        /// candidate and the self case gives null. Otherwise the candidate nearest the click is
        /// taken from FindClosestPair; a negative index means no match.
        /// </summary>
        static Connector SelecionarConector(Element elemento, List<Connector> conectores, Element vizinho, XYZ ponto)
        {
            // Com o proprio elemento selecionado, todos os conectores sao candidatos;
            // caso contrario, apenas os ligados ao vizinho.
            List<Connector> candidatos = vizinho.Id == elemento.Id
                ? conectores
                : conectores.Where(c => ConnectorHelpers.GetLinkedConnectors(c).Any(x => x.Owner.Id == vizinho.Id)).ToList();

            if (candidatos.Count == 0)
                return null;

            if (candidatos.Count == 1)
                return candidatos[0];

            if (ponto == null)
                return vizinho.Id != elemento.Id ? candidatos[0] : null;

            // Varios candidatos: escolher o conector mais proximo do ponto clicado.
            int[] par = VectorMath.FindClosestPair(
                new List<double[]> { ConnectorHelpers.PointToArray(ponto) },
                candidatos.Select(c => ConnectorHelpers.PointToArray(c.Origin)).ToList(),
                null,
                null,
                null,
                null);

            if (par[1] < 0)
                return null;

            return candidatos[par[1]];
        }

        /// <summary>
        /// Admits only elements whose id is in the given set. AllowReference rejects every
        /// reference.
        /// </summary>
        private sealed class IdSelectionFilter : ISelectionFilter
        {
            private readonly HashSet<long> ids;

            public IdSelectionFilter(IEnumerable<long> ids)
            {
                this.ids = new HashSet<long>(ids);
            }

            public bool AllowElement(Element elem)
            {
                return elem != null && ids.Contains(elem.Id.Value);
            }

            public bool AllowReference(Reference reference, XYZ position)
            {
                return false;
            }
        }
    }
}
