/*
 * Gives Revit MEP commands helpers for connectors, network walking, display records and
 * update-signature checks. A command picks an element through PickElement and
 * ConnectorSelectionFilter, which accept only elements on which GetPipeConnectors finds end
 * connectors. FindBestConnectorPair turns connector origins, open-end flags and domains into
 * parallel lists for VectorMath.FindClosestPair, and RotateToAlign then turns an element about the
 * target connector. PipeNetwork works only on ids and port numbers: TraverseNetwork indexes links
 * in both directions and walks breadth first, stopping at elements that ClassifyElement put in one
 * group. LicenseValidator builds an ASCII payload and checks a 64-byte signature against a 32-byte
 * key from KeyStore, whose dictionaries the static constructor fills once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Calculator;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace Calculator
{
    internal static class ConnectorHelpers
    {
        // ==============================================================================
        // CONVERSOES BASICAS
        // ==============================================================================
        public static double[] PointToArray(XYZ ponto)
        {
            return new double[] { ponto.X, ponto.Y, ponto.Z };
        }
        /// <summary>
        /// Reads indexes 0, 1 and 2 in the order PointToArray writes them, so the two round-trip;
        /// an array with fewer than three entries throws IndexOutOfRangeException.
        /// </summary>
        public static XYZ ArrayToPoint(double[] valores)
        {
            return new XYZ(valores[0], valores[1], valores[2]);
        }

        // ==============================================================================
        // INTROSPECAO DE ELEMENTOS (conectores e identificacao)
        // ==============================================================================
        // ConnectorManager do elemento, ou null quando ele nao possui conectores.
        public static ConnectorManager GetConnectorManager(Element elemento)
        {
            // Curves expose the manager directly; family instances expose it only through
            // MEPModel, which is null for families that are not MEP, hence that check.
            MEPCurve curva = elemento as MEPCurve;
            if (curva != null)
            {
                return curva.ConnectorManager;
            }
            FamilyInstance instancia = elemento as FamilyInstance;
            if (instancia != null && instancia.MEPModel != null)
            {
                return instancia.MEPModel.ConnectorManager;
            }
            // Any other element, or a family instance without MEPModel, yields null, and callers
            // treat it as having no connectors.
            return null;
        }

        // Lista de conectores de extremidade do elemento (vazia se nao aplicavel).
        public static List<Connector> GetPipeConnectors(Element elemento)
        {
            List<Connector> conectores = new List<Connector>();
            ConnectorManager gerenciador = GetConnectorManager(elemento);
            if (gerenciador == null)
            {
                return conectores;
            }
            // ConnectorSet is iterated by hand, and Current is typed as object, so each item is
            // cast.
            Autodesk.Revit.DB.ConnectorSetIterator iterador = gerenciador.Connectors.ForwardIterator();
            while (iterador.MoveNext())
            {
                Autodesk.Revit.DB.Connector conector = (Autodesk.Revit.DB.Connector)iterador.Current;
                // Only End connectors are kept and other connector types are dropped, so a
                // straight pipe yields its two ends.
                if (conector.ConnectorType == ConnectorType.End)
                {
                    conectores.Add(conector);
                }
            }
            return conectores;
        }

        // Verdadeiro se o elemento possui ao menos um conector de extremidade.
        public static bool HasPipeConnectors(Element elemento)
        {
            // The full list is built only to test its count, so this costs the same as
            // GetPipeConnectors.
            return ConnectorHelpers.GetPipeConnectors(elemento).Count > 0;
        }

        // ==============================================================================
        // CONEXOES LIVRES E VIZINHANCA
        // ==============================================================================
        // Verdadeiro quando o conector nao esta conectado nem possui referencias.
        public static bool IsOpenEnd(Connector conector)
        {
            try
            {
                // Open means both not IsConnected and no linked end connector on another element;
                // a read that throws counts as not open, so FindBestConnectorPair skips that
                // connector when only free ends are asked for.
                return !conector.IsConnected && ConnectorHelpers.GetLinkedConnectors(conector).Count == 0;
            }
            catch
            {
                return false;
            }
        }

        // Conectores de extremidade aos quais o conector informado esta conectado
        // (referencias cruzadas excluindo o proprio elemento hospedeiro).
        public static List<Connector> GetLinkedConnectors(Connector conector)
        {
            List<Connector> ligados = new List<Connector>();
            try
            {
                // AllRefs can list connectors of the host element itself, which is why the owner
                // id is compared below; an exception stops the loop and returns whatever was
                // gathered up to that point.
                Autodesk.Revit.DB.ConnectorSetIterator iterador = conector.AllRefs.ForwardIterator();
                while (iterador.MoveNext())
                {
                    Connector outro = (iterador.Current as Connector);
                    // A null Owner on the given connector throws, which lands in the catch and
                    // leaves the list empty or partial.
                    if (((outro != null && outro.Owner != null) && outro.Owner.Id != conector.Owner.Id) && outro.ConnectorType == ConnectorType.End)
                    {
                        ligados.Add(outro);
                    }
                }
            }
            catch
            {
            }
            return ligados;
        }

        // Rotulo amigavel do elemento usado em mensagens.
        public static string DescribeElement(Element elemento)
        {
            // An element with no category gets the fallback resource text instead of a name.
            string categoria = elemento.Category?.Name ?? Resources.Strings.q();
            string tipo = Resources.Strings.q();
            try
            {
                // Elements with no valid type make the lookup return null or throw; in both cases
                // tipo keeps its fallback value.
                ElementType tipoElemento = (elemento.Document.GetElement(elemento.GetTypeId()) as ElementType);
                if (tipoElemento != null)
                {
                    // Trim strips any spaces or colons left at either end of the joined family and
                    // type names.
                    tipo = (tipoElemento.FamilyName + Resources.Strings.IJ() + tipoElemento.Name).Trim(new char[] { ' ', ':' });
                }
            }
            catch
            {
            }
            string prefixo = ((categoria.Length > 0) ? (categoria + Resources.Strings.QP()) : Resources.Strings.q());
            // When no type text was found, the element's own Name is shown instead.
            string nome = ((tipo.Length > 0) ? tipo : elemento.Name);
            // The numeric id goes at the end so two elements with the same label can still be told
            // apart in a message.
            long id = elemento.Id.Value;
            return ((prefixo + nome) + Resources.Strings.VY() + id.ToString() + Resources.Strings.dt());
        }

        // ==============================================================================
        // FORMATACAO
        // ==============================================================================
        // Texto amigavel do dominio do sistema.
        public static string DomainName(Domain dominio)
        {
            // Four domains map to resource text; any other enum value falls through to its enum
            // name from ToString.
            switch (dominio)
            {
                case Autodesk.Revit.DB.Domain.DomainPiping:
                    {
                        return Resources.Strings.aFs();
                    }
                case Autodesk.Revit.DB.Domain.DomainHvac:
                    {
                        return Resources.Strings.aFS();
                    }
                case Autodesk.Revit.DB.Domain.DomainElectrical:
                    {
                        return Resources.Strings.aFR();
                    }
                case Autodesk.Revit.DB.Domain.DomainCableTrayConduit:
                    {
                        return Resources.Strings.aFr();
                    }
                default:
                    {
                        return dominio.ToString();
                    }
            }
        }

        // Texto de comprimento com uma casa decimal.
        public static string FormatLength(double comprimento)
        {
            // Revit lengths are in feet, so the value is turned into millimetres and rounded to
            // one decimal, e.g. 152.44 mm becomes 152.4; the culture comes from a fixed resource
            // name, so the output does not follow the user's system culture.
            double num = System.Math.Round(VectorMath.FeetToMillimeters(comprimento), 1);
            return num.ToString(Resources.Strings.KP(), new System.Globalization.CultureInfo(Resources.Strings.CQ())) + Resources.Strings.IG();
        }

        // Texto de diametro/secao do conector.
        public static string DescribeSize(Connector conector)
        {
            try
            {
                // Round connectors show the diameter as twice the radius; all other shapes show
                // width and height, and any property that throws for the connector's shape yields
                // the fallback text.
                if (conector.Shape == Autodesk.Revit.DB.ConnectorProfileType.Round)
                {
                    return Resources.Strings.Ss() + ConnectorHelpers.FormatLength(conector.Radius * 2.0);
                }
                return ConnectorHelpers.FormatLength(conector.Width) + Resources.Strings.hd() + ConnectorHelpers.FormatLength(conector.Height);
            }
            catch
            {
                return Resources.Strings.Ke();
            }
        }

        // ==============================================================================
        // INTERACAO COM O USUARIO (selecao interativa)
        // ==============================================================================
        // Pede ao usuario que pique um elemento que passe no filtro informado.
        // Retorna o elemento escolhido e grava o ponto global do clique em pontoClique.
        // Retorna null se o usuario cancelar (ESC).
        public static Element PickElement(UIDocument documentoUi, ISelectionFilter filtro, string mensagem, out XYZ pontoClique)
        {
            // Set before the try so the out parameter is assigned even when the pick is cancelled.
            pontoClique = null;
            try
            {
                // PickObject blocks until the user picks; ESC raises OperationCanceledException,
                // caught below, while any other exception reaches the caller.
                Reference referencia = documentoUi.Selection.PickObject(ObjectType.Element, filtro, mensagem);
                pontoClique = referencia.GlobalPoint;
                return documentoUi.Document.GetElement(referencia);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return null;
            }
        }

        // Filtro padrao de selecao usado pelos comandos que pedem um tubo.
        // Aceita curvas MEP e familias com conectores de extremidade.
        internal sealed class ConnectorSelectionFilter : ISelectionFilter
        {
            /// <summary>
            /// Optional predicate, applied only after the built-in checks pass; null means no extra
            /// condition.
            /// </summary>
            private readonly Func<Element, bool> extraFilter;
            public ConnectorSelectionFilter(Func<Element, bool> criterio = null)
            {
                extraFilter = criterio;
            }

            public bool AllowElement(Element elemento)
            {
                try
                {
                    // Fabrication parts are turned away first, even though they can carry
                    // connectors.
                    if ((elemento == null) || (elemento is FabricationPart))
                    {
                        return false;
                    }
                    // Only curves and family instances go on; a family instance without MEPModel
                    // then fails the end-connector check below.
                    bool aceito = elemento is MEPCurve || elemento is FamilyInstance;
                    if (!aceito)
                    {
                        return false;
                    }
                    if (!ConnectorHelpers.HasPipeConnectors(elemento))
                    {
                        return false;
                    }
                    Func<Element, bool> criterio = extraFilter;
                    return criterio == null || criterio(elemento);
                }
                catch
                {
                    // An exception rejects the element instead of ending the pick prompt.
                    return false;
                }
            }
            public bool AllowReference(Reference referencia, XYZ ponto)
            {
                // Returning false keeps the pick on whole elements; no sub-element reference is
                // ever accepted.
                return false;
            }
        }

        // ==============================================================================
        // MATCHING E ALINHAMENTO GEOMETRICO
        // ==============================================================================
        // Procura o par de conectores mais proximo entre os elementos informados.
        // Retorna false se nenhum par for encontrado.
        public static bool FindBestConnectorPair(Element primeiro, Element segundo, out Connector conectorPrimeiro, out Connector conectorSegundo, bool somenteLivresPrimeiro = true, bool somenteLivresSegundo = true)
        {
            // Both outs start as null, so a false result always leaves them null.
            conectorPrimeiro = (conectorSegundo = null);
            List<Connector> conectoresPrimeiro = ConnectorHelpers.GetPipeConnectors(primeiro);
            List<Connector> conectoresSegundo = ConnectorHelpers.GetPipeConnectors(segundo);
            // FindClosestPair gets parallel lists indexed like the connector lists: origins,
            // open-end flags (null when that side is not restricted) and the domain as an int. The
            // returned indexes point back into the connector lists.
            int[] par = VectorMath.FindClosestPair(conectoresPrimeiro.Select((Connector c) => ConnectorHelpers.PointToArray(c.Origin)).ToList(), conectoresSegundo.Select((Connector c) => ConnectorHelpers.PointToArray(c.Origin)).ToList(), (!somenteLivresPrimeiro) ? null : conectoresPrimeiro.Select((Connector c) => ConnectorHelpers.IsOpenEnd(c)).ToList(), (!somenteLivresSegundo) ? null : conectoresSegundo.Select((Connector c) => ConnectorHelpers.IsOpenEnd(c)).ToList(), conectoresPrimeiro.Select((Connector c) => (int)c.Domain).ToList(), conectoresSegundo.Select((Connector c) => (int)c.Domain).ToList());
            // A negative first index means no pair; only par[0] is checked, so par[1] is read as
            // valid whenever par[0] is.
            if (par[0] < 0)
            {
                return false;
            }
            conectorPrimeiro = conectoresPrimeiro[par[0]];
            conectorSegundo = conectoresSegundo[par[1]];
            return true;
        }

        // Localiza em um elemento o conector equivalente a outro informado
        // (comparando o Id do conector).
        public static Connector FindMatchingConnector(Element elemento, Connector referencia)
        {
            // Connector.Id identifies a connector within its owner, so this returns the end
            // connector on elemento with the same number, or null when there is none, including
            // when elemento has no end connectors.
            foreach (Connector conector in ConnectorHelpers.GetPipeConnectors(elemento))
            {
                if (conector.Id == referencia.Id)
                {
                    return conector;
                }
            }
            return null;
        }

        // Verdadeiro quando os conectores possuem o mesmo formato de secao e
        // dimensoes compativeis para conexao direta.
        public static bool AreSameSize(Connector primeiro, Connector segundo)
        {
            try
            {
                // Connectors of different shapes are never the same size.
                if (primeiro.Shape != segundo.Shape)
                {
                    return false;
                }
                if (primeiro.Shape == ConnectorProfileType.Round)
                {
                    // Tolerance is 0.5 mm converted to feet and applied to the radius, e.g. radii
                    // of 25.0 mm and 25.4 mm differ by 0.4 mm and match, which allows up to 1 mm
                    // of difference in diameter.
                    return System.Math.Abs(primeiro.Radius - segundo.Radius) < VectorMath.MillimetersToFeet(0.500);
                }
                // Non-round sections match only when width and height are each within 0.5 mm.
                return System.Math.Abs(primeiro.Width - segundo.Width) < VectorMath.MillimetersToFeet(0.500) && System.Math.Abs(primeiro.Height - segundo.Height) < VectorMath.MillimetersToFeet(0.500);
            }
            catch
            {
                return true;
            }
        }

        // Rotaciona a familia anexada para alinhar seu conector ao conector alvo.
        // Retorna o angulo aplicado em graus.
        public static double RotateToAlign(Document documento, Element elemento, Connector conector, Connector alvo)
        {
            double[] eixo;
            double angulo;
            // AxisAngle yields the axis and the angle that turn the connector's BasisZ onto the
            // target's BasisZ; (0,0,1) is passed as its third argument.
            VectorMath.AxisAngle(ConnectorHelpers.PointToArray(conector.CoordinateSystem.BasisZ), ConnectorHelpers.PointToArray(alvo.CoordinateSystem.BasisZ), new double[] { 0.0, 0.0, 1.0 }, out eixo, out angulo);
            // An angle under 1e-7 radians rotates nothing and reports 0 degrees.
            if (System.Math.Abs(angulo) < 0.0000001)
            {
                return 0.0;
            }
            XYZ origem = alvo.Origin;
            // The rotation axis passes through the target origin, so the element pivots about the
            // point it must join.
            Line linhaEixo = Line.CreateBound(origem, origem + ConnectorHelpers.ArrayToPoint(eixo));
            // RotateElement changes the model, so the caller must already have a transaction open
            // on documento.
            Autodesk.Revit.DB.ElementTransformUtils.RotateElement(documento, elemento.Id, linhaEixo, angulo);
            // Revit was given radians; the caller gets degrees.
            return VectorMath.RadiansToDegrees(angulo);
        }

        // ==============================================================================
        // LOG PADRONIZADO
        // ==============================================================================
        // Exibe a entrada ao usuario com o prefixo padrao.
        public static void WriteLogEntry(string mensagem, string detalhe)
        {
            // The fixed resource prefix is put before every message shown through this helper.
            global::Hydraulics.MessageDialog.ShowMessage(Resources.Strings.aFT() + mensagem, detalhe);
        }
    }
}

namespace Calculator
{
    // Classificacao e caminhada pela rede de tubulacao.
    internal static class PipeNetwork
    {
        public const string PipeKind = "tubo";
        public const string ConnectionKind = "conexao";
        public const string AccessoryKind = "acessorio";
        public const string EquipmentKind = "equip";
        public const string OtherKind = "outro";

        // Classifica o elemento pelo nome da sua familia.
        public static string ClassifyElement(string familia)
        {
            // A null family name is replaced by the fallback text; all tests are exact,
            // case-sensitive string equality, and the first group that matches wins.
            string nome = familia ?? Resources.Strings.q();
            if (nome == Resources.Strings.yc() || nome == Resources.Strings.aFt() || nome == Resources.Strings.xK()
                || nome == Resources.Strings.aFU() || nome == Resources.Strings.aFV() || nome == Resources.Strings.aFv())
            {
                return Resources.Strings.zZ();
            }
            // The text returned by this group is the one TraverseNetwork compares against to stop
            // the walk.
            if (nome == Resources.Strings.yj() || nome == Resources.Strings.aFu() || nome == Resources.Strings.aFW()
                || nome == Resources.Strings.yg() || nome == Resources.Strings.yI() || nome == Resources.Strings.aFx()
                || nome == Resources.Strings.aFY())
            {
                return Resources.Strings.aFz();
            }
            if (nome == Resources.Strings.yF() || nome == Resources.Strings.aFw())
            {
                return Resources.Strings.aFy();
            }
            if (nome == Resources.Strings.yd() || nome == Resources.Strings.aFX())
            {
                return Resources.Strings.aFZ();
            }
            // Any name not found in the four groups gets this result.
            return Resources.Strings.FK();
        }

        // Ids distintos e ordenados, sem o proprio id e sem os ja conhecidos.
        public static List<long> ExcludeSelfAndKnown(IEnumerable<long> conhecidos, IEnumerable<long> candidatos, long proprioId)
        {
            // Null inputs count as empty; e.g. known {2}, candidates {5,2,3,5,7}, own id 7 gives
            // [3,5].
            HashSet<long> excluidos = new HashSet<long>(conhecidos ?? Enumerable.Empty<long>());
            return (from candidato in candidatos ?? Enumerable.Empty<long>()
                    where candidato != proprioId && !excluidos.Contains(candidato)
                    select candidato).Distinct().OrderBy((long id) => id).ToList();
        }

        // Texto do marcador de um no da rede.
        public static string FormatNodeLabel(string nome, bool destaque, int quantidade, IList<string> itens)
        {
            // destaque picks which of two pairs of resource delimiters wraps the name.
            string texto = (destaque ? (Resources.Strings.afB() + nome + Resources.Strings.afb()) : (Resources.Strings.afA() + nome + Resources.Strings.afa()));
            texto = (texto + Resources.Strings.Lz() + quantidade.ToString() + Resources.Strings.afC());
            if (itens != null && itens.Count > 0)
            {
                // The item part is added only for a non-null, non-empty list, and shows the count
                // and then the items joined.
                texto = texto + Resources.Strings.afc() + itens.Count.ToString() + Resources.Strings.afD() + string.Join(Resources.Strings.dr(), itens) + Resources.Strings.afd();
            }
            return texto;
        }

        // Percorre em largura a malha de trechos a partir do elemento inicial.
        // Do elemento inicial so segue pelos conectores permitidos, e nao avanca
        // alem dos elementos cuja classificacao interrompe a caminhada. Informa,
        // por elemento alcancado, quais conectores receberam ligacao.
        public static List<long> TraverseNetwork(long inicio, IList<PipeLink> trechos, IDictionary<long, string> classificacao, ICollection<int> conectoresIniciais, out Dictionary<long, HashSet<int>> conectoresUsados)
        {
            // Indexa os trechos nos dois sentidos e, em seguida, caminha pela malha.
            conectoresUsados = new Dictionary<long, HashSet<int>>();
            // The index is a struct that holds the dictionary; it is passed by ref so AddLink
            // works on this same instance.
            ConnectionIndex indice;
            indice.LinksByElement = new Dictionary<long, List<PipeLink>>();
            foreach (PipeLink trecho in trechos)
            {
                AddLink(trecho, ref indice);
                // The reversed copy lets the walk cross each link from either end, however it was
                // recorded.
                AddLink(new PipeLink(trecho.ToId, trecho.ToPort, trecho.FromId, trecho.FromPort), ref indice);
            }
            // The start is both reached and visited first, so it heads the result, which lists
            // elements in discovery order.
            List<long> alcancados = new List<long>() { inicio };
            HashSet<long> visitados = new HashSet<long>() { inicio };
            Queue<long> fila = new Queue<long>();
            fila.Enqueue(inicio);
            // The start gets a port set even with no links; other elements get theirs when first
            // reached, before they are queued, so conectoresUsados[atual] is always present.
            conectoresUsados[inicio] = new HashSet<int>();
            while (fila.Count > 0)
            {
                long atual = fila.Dequeue();
                string tipo;
                // An element other than the start with this classification is reached and recorded
                // but not expanded, so the walk stops there; the start is never stopped.
                if (atual != inicio && classificacao != null && classificacao.TryGetValue(atual, out tipo) && tipo == Resources.Strings.aFz())
                {
                    continue;
                }
                List<PipeLink> vizinhos;
                if (!indice.LinksByElement.TryGetValue(atual, out vizinhos))
                {
                    continue;
                }
                foreach (PipeLink vizinho in vizinhos)
                {
                    // The port filter applies only to links leaving the start, and a null filter
                    // allows every port.
                    if (atual != inicio || conectoresIniciais == null || conectoresIniciais.Contains(vizinho.FromPort))
                    {
                        // Ports are recorded on both ends even when the neighbour was already
                        // visited, so the sets cover every link crossed. E.g. links (A,0,B,1) and
                        // (B,2,C,0) with C classified as the stopping group give [A,B,C] with
                        // A{0}, B{1,2}, C{0}; a link from C onward is never followed.
                        conectoresUsados[atual].Add(vizinho.FromPort);
                        HashSet<int> portas;
                        if (!conectoresUsados.TryGetValue(vizinho.ToId, out portas))
                        {
                            conectoresUsados[vizinho.ToId] = (portas = new HashSet<int>());
                        }
                        portas.Add(vizinho.ToPort);
                        // HashSet.Add returns false for repeats, so each element is queued once
                        // and cycles end.
                        if (visitados.Add(vizinho.ToId))
                        {
                            alcancados.Add(vizinho.ToId);
                            fila.Enqueue(vizinho.ToId);
                        }
                    }
                }
            }
            return alcancados;
        }

        // Valida o nome informado: retorna a mensagem de erro, ou null se o nome
        // estiver vazio ou for aceito.
        public static string ValidateObjectName(string nome, IEnumerable<string> existentes)
        {
            // A blank name returns null just like an accepted one, so callers cannot tell the two
            // apart from this result.
            if (string.IsNullOrWhiteSpace(nome))
            {
                return null;
            }
            string alvo = nome.Trim();
            // Forbidden characters are checked on the trimmed name.
            if (alvo.IndexOfAny(new char[] { '{', '}', '[', ']', '|', ';', '<', '>', '?', '`', '~', '\\', ':' }) >= 0)
            {
                return Resources.Strings.afE();
            }
            // Duplicates are compared trimmed and case-insensitive, e.g. " Pipe A " clashes with
            // an existing "pipe a"; null entries are replaced by the fallback text.
            if (existentes != null && existentes.Any((string existente) => string.Equals((existente ?? Resources.Strings.q()).Trim(), alvo, StringComparison.OrdinalIgnoreCase)))
            {
                return Resources.Strings.afe() + alvo + Resources.Strings.afa();
            }
            return null;
        }

        // Indexa o trecho pelo elemento de origem.
        private static void AddLink(PipeLink trecho, ref ConnectionIndex indice)
        {
            List<PipeLink> lista;
            // The first link from an element creates its list.
            if (!indice.LinksByElement.TryGetValue(trecho.FromId, out lista))
            {
                indice.LinksByElement[trecho.FromId] = (lista = new List<PipeLink>());
            }
            lista.Add(trecho);
        }
        /// <summary>
        /// A directed link from one element's port to another's; as a mutable struct it is copied
        /// on every assignment.
        /// </summary>
        public struct PipeLink
        {
            public long FromId;
            public int FromPort;
            public long ToId;
            public int ToPort;
            public PipeLink(long origem, int portaOrigem, long destino, int portaDestino)
            {
                FromId = origem;
                FromPort = portaOrigem;
                ToId = destino;
                ToPort = portaDestino;
            }
        }
        private struct ConnectionIndex
        {
            public Dictionary<long, List<PipeLink>> LinksByElement;
        }
    }
    /// <summary>
    /// Total adds the five counters; ToString shows Title and, only when Note is non-empty, Note
    /// between resource delimiters.
    /// </summary>
    internal sealed class QuantitySummary
    {
        public long Key;
        public int SmallCount;
        public int MediumCount;
        public int LargeCount;
        public int SpareCount;
        public int ExtraCount;
        public int Total
        {
            get
            {
                return this.SmallCount + this.MediumCount + this.LargeCount + this.SpareCount + this.ExtraCount;
            }
        }
        public override string ToString()
        {
            return this.Title + (string.IsNullOrEmpty(this.Note) ? Resources.Strings.q() : (Resources.Strings.oQ() + this.Note + Resources.Strings.dt()));
        }
        /// <summary>
        /// The text fields start from resource text, so they are not null unless reassigned.
        /// </summary>
        public string Title = Resources.Strings.q();
        public string Note = Resources.Strings.q();
        public string Code = Resources.Strings.q();
    }
    internal sealed class LabeledId
    {
        public long Id;
        public long OwnerId;
        public override string ToString()
        {
            // Detail is appended after a separator only when it is non-empty.
            return this.Label + (string.IsNullOrEmpty(this.Detail) ? Resources.Strings.q() : (Resources.Strings.afF() + this.Detail));
        }
        public string Label = Resources.Strings.q();
        public string Detail = Resources.Strings.q();
    }
}

namespace Calculator
{
    // Autenticidade do pacote de atualizacao.
    internal static class LicenseValidator
    {
        public const string UpdateKeyPrefix = "alvarix-update-v1:";

        // Texto que e assinado: prefixo, identificador e hash normalizado.
        public static string BuildSigningPayload(string identificador, string hash)
        {
            // The hash is trimmed and lower-cased with invariant rules, so " ABC " and "abc" give
            // the same payload; the identifier is used exactly as given.
            return Resources.Strings.aff() + identificador + Resources.Strings.FR() + (hash ?? Resources.Strings.q()).Trim().ToLowerInvariant();
        }

        // Confere a assinatura do texto com a chave publica indicada.
        public static bool IsValidLicense(string identificador, string hash, string chaveId, string assinatura)
        {
            try
            {
                // Any blank argument fails before a key is looked up.
                if (string.IsNullOrWhiteSpace(identificador) || string.IsNullOrWhiteSpace(hash) || string.IsNullOrWhiteSpace(chaveId) || string.IsNullOrWhiteSpace(assinatura))
                {
                    return false;
                }
                byte[] chavePublica;
                // Only the secondary dictionary is searched, and an unknown key id fails.
                if (!KeyStore.TryGetSecondaryKey(chaveId, out chavePublica))
                {
                    return false;
                }
                byte[] bytesAssinatura;
                try
                {
                    // A malformed base64url signature fails here instead of reaching the outer
                    // catch.
                    bytesAssinatura = License.DecodeBase64Url(assinatura.Trim());
                }
                catch
                {
                    return false;
                }
                // The signature must decode to exactly 64 bytes.
                if (((bytesAssinatura == null) || (bytesAssinatura.Length != 0x40)))
                {
                    return false;
                }
                // ASCII encoding turns each non-ASCII character into '?', so the verified bytes
                // can differ from the input text.
                byte[] mensagem = Encoding.ASCII.GetBytes(BuildSigningPayload(identificador, hash));
                return CurveMath.VerifySignature(bytesAssinatura, mensagem, chavePublica);
            }
            catch
            {
                // Every failure path, including unexpected exceptions, returns false; this method
                // never throws.
                return false;
            }
        }
    }
    internal static class KeyStore
    {
        /// <summary>
        /// Both dictionaries are filled once in the static constructor, and no code shown here adds
        /// to them afterwards.
        /// </summary>
        private static readonly Dictionary<string, byte[]> primaryKeys;
        private static readonly Dictionary<string, byte[]> secondaryKeys;
        internal static bool TryGetPrimaryKey(string chaveId, out byte[] chave)
        {
            return KeyStore.TryGetKey(primaryKeys, chaveId, out chave);
        }

        // Chaves publicas usadas para validar assinaturas.
        internal static bool TryGetSecondaryKey(string chaveId, out byte[] chave)
        {
            return KeyStore.TryGetKey(secondaryKeys, chaveId, out chave);
        }
        /// <summary>
        /// Counts entries only; whether an entry passes TryGetKey's length check is not tested.
        /// </summary>
        internal static bool HasPrimaryKeys
        {
            get
            {
                return primaryKeys.Count > 0;
            }
        }
        internal static bool HasSecondaryKeys
        {
            get
            {
                return secondaryKeys.Count > 0;
            }
        }
        /// <summary>
        /// A null or empty id, a missing entry, or a stored key that is not exactly 32 bytes fails;
        /// a clone is returned so a caller changing the array cannot alter the stored key.
        /// </summary>
        private static bool TryGetKey(Dictionary<string, byte[]> chaves, string chaveId, out byte[] chave)
        {
            chave = null;
            if (string.IsNullOrEmpty(chaveId))
            {
                return false;
            }
            byte[] encontrada;
            if (!chaves.TryGetValue(chaveId, out encontrada) || (encontrada == null) || (encontrada.Length != 0x20))
            {
                return false;
            }
            chave = (byte[])encontrada.Clone();
            return true;
        }
        /// <summary>
        /// Runs once before the first member access; each dictionary uses an ordinal comparer, so
        /// key ids are case-sensitive, and each gets one 32-byte entry under an id from the
        /// resources.
        /// </summary>
        static KeyStore()
        {
            Dictionary<string, byte[]> chaves = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            chaves.Add(Resources.Strings.afG(), new byte[32] /* PLACEHOLDER_PUBLIC_KEY_1 */);
            primaryKeys = chaves;
            chaves = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            chaves.Add(Resources.Strings.afg(), new byte[32] /* PLACEHOLDER_PUBLIC_KEY_2 */);
            secondaryKeys = chaves;
        }
    }
}
