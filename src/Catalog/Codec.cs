/*
 * Positions the sectors and series of a ChartSettings in 3D by anchoring each one to a face of
 * another sector, named by that sector's key and one of six axis directions. ResolverAncoragens
 * follows every sector's Style anchor, resolving the target first, then shifts the sector's
 * Minimums so its bounding box sits against the target face. Series get a point and an outward
 * normal from their Appearance anchor. AutoPosicionar repeatedly asks LabelPlanner what is still
 * unplaced, invents an anchor for one sector at a time and re-runs ResolverAncoragens, logging
 * each change. Bounding boxes come from ShapeBuilder models, and keyword tests on names choose
 * which side to attach to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Charting;
using Geometry;
using Strings = Resources.Strings;

#nullable enable
namespace Catalog
{
    internal static class Codec
    {
        /// <summary>
        /// Every number turned into log text goes through this culture, so the decimal separator
        /// stays a dot whatever the machine's locale.
        /// </summary>
        private static readonly System.Globalization.CultureInfo InvCult = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// The six canonical directions that NormalizarDirecao can return. By vetorDirecao they are
        /// -Y, +Y, -X, +X, +Z and -Z, in that order. The label repair loop in AutoPosicionar tries
        /// them in this order, and on equal distance it keeps the earlier one.
        /// </summary>
        public static readonly string[] DirecoesValidas = new[] { Strings.BNZ(), Strings.BNY(), Strings.Bne(), Strings.BnB(), Strings.BNN(), Strings.Bnh() };

        /// <summary>
        /// Matched in ficaAbaixo against names that normalizarPadraoNomenclatura has already
        /// normalized, so the pattern sees lowercase, unaccented text with underscores.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex RxPadraoNomenclatura = new(Strings.BOn());

        #region Direção e offsets

        /// <summary>
        /// Normalizes the text first, so case, accents, surrounding blanks and space-or-hyphen
        /// spelling do not matter. Each group of aliases then maps to one canonical direction.
        /// Null, empty or unlisted input returns null, which callers treat as an invalid anchor.
        /// </summary>
        public static string? NormalizarDirecao(string? direcao)
        {
            string n = normalizarPadraoNomenclatura(direcao);
            if (n == Strings.BNZ() || n == Strings.Bna() || n == Strings.Bnb() || n == Strings.Bnd())
                return Strings.BNZ();
            if (n == Strings.BNY() || n == Strings.BnC() || n == Strings.BnE() || n == Strings.BnG() || n == Strings.Bng() || n == Strings.BnI())
                return Strings.BNY();
            if (n == Strings.Bne() || n == Strings.aVv() || n == Strings.Bni())
                return Strings.Bne();
            if (n == Strings.BnB() || n == Strings.aZp() || n == Strings.BnJ())
                return Strings.BnB();
            if (n == Strings.BNN() || n == Strings.Bnc() || n == Strings.BnF() || n == Strings.BnH() || n == Strings.Bnj())
                return Strings.BNN();
            if (n == Strings.Bnh() || n == Strings.BnA() || n == Strings.BnD() || n == Strings.Bnf() || n == Strings.BnK())
                return Strings.Bnh();
            return null;
        }

        /// <summary>
        /// Trims, lowercases with the invariant culture and decomposes to FormD so accents become
        /// separate non-spacing marks that the loop can drop. Spaces and hyphens become
        /// underscores, so " Ação-Lateral " turns into "acao_lateral". Null or empty input returns
        /// a fixed resource value without any processing.
        /// </summary>
        public static string normalizarPadraoNomenclatura(string? texto)
        {
            if (string.IsNullOrEmpty(texto))
            {
                return Strings.q();
            }
            var n = texto.Trim().ToLowerInvariant().Normalize(System.Text.NormalizationForm.FormD);
            var sb = new System.Text.StringBuilder();
            foreach (var ch in n)
            {
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch) != System.Globalization.UnicodeCategory.NonSpacingMark)
                    sb.Append(ch is ' ' or '-' ? '_' : ch);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns the outward unit normal of a canonical direction. Any unrecognized value, null
        /// included, falls through to (0,0,-1), the same vector as Bnh.
        /// </summary>
        public static Vector3 vetorDirecao(string? direcao)
        {
            if (direcao == Strings.BNZ()) return new Vector3(0, -1, 0);
            if (direcao == Strings.BNY()) return new Vector3(0, 1, 0);
            if (direcao == Strings.Bne()) return new Vector3(-1, 0, 0);
            if (direcao == Strings.BnB()) return new Vector3(1, 0, 0);
            if (direcao == Strings.BNN()) return new Vector3(0, 0, 1);
            return new Vector3(0, 0, -1);
        }

        // Eixo dominante da direção → 0=X, 1=Y, 2=Z; as outras duas compõem o plano da face.
        internal static void eixosDominantes(string? direcao, out int k, out int u, out int v)
        {
            // The Y directions keep X as u and Z as v, and the X directions keep Y as u and Z as
            // v. Anything else, null or Z included, is treated as a Z direction with X as u and Y
            // as v.
            if (direcao == Strings.BNZ() || direcao == Strings.BNY())
            {
                k = 1; u = 0; v = 2;
            }
            else if (direcao == Strings.Bne() || direcao == Strings.BnB())
            {
                k = 0; u = 1; v = 2;
            }
            else
            {
                k = 2; u = 0; v = 1;
            }
        }

        // Direção que aponta no sentido positivo do seu eixo dominante.
        internal static bool ehSentidoPositivo(string? direcao)
        {
            return direcao == Strings.BNY() || direcao == Strings.BnB() || direcao == Strings.BNN();
        }

        /// <summary>
        /// Axis 0 reads X and axis 1 reads Y; every other index, not just 2, reads Z.
        /// </summary>
        internal static double coordenada(Vector3 v, int eixo)
        {
            return eixo switch
            {
                1 => v.Y,
                0 => v.X,
                _ => v.Z
            };
        }

        // Cópia do ponto com a coordenada do eixo indicado substituída.
        private static Vector3 comCoordenada(Vector3 v, int eixo, double valor)
        {
            // Builds a new vector rather than changing the argument, so callers chain three calls
            // starting from default to assemble a point axis by axis.
            return eixo switch
            {
                1 => new Vector3(v.X, valor, v.Z),
                0 => new Vector3(valor, v.Y, v.Z),
                _ => new Vector3(v.X, v.Y, valor)
            };
        }

        /// <summary>
        /// Moves the sector by adding d to its three Minimums. A new array is assigned, so a copy
        /// taken earlier with Clone keeps the old values, which is how AutoPosicionar measures the
        /// move.
        /// </summary>
        private static void aplicarDeslocamento(SectorConfig setor, Vector3 d)
        {
            setor.Minimums = new[] { setor.Minimums[0] + d.X, setor.Minimums[1] + d.Y, setor.Minimums[2] + d.Z };
        }

        private static string formatarCoord(double x)
        {
            return x.ToString(Strings.i(), InvCult);
        }

        private static string formatarDim(double x)
        {
            return x.ToString(Strings.Kq(), InvCult);
        }

        #endregion

        /// <summary>
        /// Returns where the start of a block of length tamanho goes within [inicio, fim]. An
        /// explicit offset wins over a fraction, and a missing fraction defaults to 0.5. In the Bnk
        /// mode the fraction is clamped to 0..1 and spreads over the free room: span 0..100, size
        /// 20, fraction 1 gives 80, keeping the block inside. A block bigger than the span is
        /// centred instead, so span 10 with size 20 gives -5. In any other mode the fraction marks
        /// the block's centre, so fraction 1 gives 90 and the block can overhang.
        /// </summary>
        private static double posicaoNoEixo(double inicio, double fim, double tamanho, double? fracao, double? deslocamento, string? modo)
        {
            double vao = fim - inicio;
            if (modo == Strings.Bnk())
            {
                if (deslocamento.HasValue)
                {
                    return inicio + deslocamento.Value;
                }
                double f = Math.Max(0, Math.Min(1, fracao.GetValueOrDefault(0.5)));
                if (!(tamanho <= vao))
                {
                    return inicio + vao / 2 - tamanho / 2;
                }
                return inicio + f * (vao - tamanho);
            }
            return (deslocamento.HasValue ? inicio + deslocamento.Value : inicio + fracao.GetValueOrDefault(0.5) * vao) - tamanho / 2;
        }

        /// <summary>
        /// Computes a point on the target's face rather than a block position, so fractions are not
        /// reduced by any size. On u and v, StepMm and NominalMm are absolute offsets from the
        /// minimum, and MinMm and MaxMm are clamped fractions of the span. ScaleFactor is the gap
        /// pushed outward along k: for +Z on a box with Z 0..50 and a factor of 5, posK is 55.
        /// </summary>
        public static Vector3 CalcularPontoDeAncoragem(Vector3 min, Vector3 max, LengthSettings ancora)
        {
            eixosDominantes(ancora.Prefix, out int k, out int u, out int v);
            double minU = coordenada(min, u);
            double maxU = coordenada(max, u);
            double minV = coordenada(min, v);
            double maxV = coordenada(max, v);
            double posU = ancora.StepMm.HasValue ? minU + ancora.StepMm.Value : minU + Math.Max(0, Math.Min(1, ancora.MinMm.GetValueOrDefault(0.5))) * (maxU - minU);
            double posV = ancora.NominalMm.HasValue ? minV + ancora.NominalMm.Value : minV + Math.Max(0, Math.Min(1, ancora.MaxMm.GetValueOrDefault(0.5))) * (maxV - minV);
            double posK = ehSentidoPositivo(ancora.Prefix) ? coordenada(max, k) + ancora.ScaleFactor : coordenada(min, k) - ancora.ScaleFactor;
            return comCoordenada(comCoordenada(comCoordenada(default, k, posK), u, posU), v, posV);
        }

        /// <summary>
        /// Builds a model holding only an open, layout-free copy of the sector and unions the boxes
        /// of its unlocked panels. It returns false when no such panel exists, and min and max are
        /// then left at default. The setor argument itself is not modified.
        /// </summary>
        public static bool CalcularLimites(SectorConfig setor, out Vector3 min, out Vector3 max)
        {
            min = max = default;
            var paineis = ShapeBuilder.BuildModelCore(new ChartSettings { Sectors = { isolado(setor) } }).Panels
                .Where(p => !p.IsLocked)
                .ToList();
            if (paineis.Count == 0)
            {
                return false;
            }
            min = new Vector3(paineis.Min(p => p.BoxMin.X), paineis.Min(p => p.BoxMin.Y), paineis.Min(p => p.BoxMin.Z));
            max = new Vector3(paineis.Max(p => p.BoxMax.X), paineis.Max(p => p.BoxMax.Y), paineis.Max(p => p.BoxMax.Z));
            return true;
        }

        private static SectorConfig isolado(SectorConfig setor)
        {
            var copia = setor.Copy();
            copia.IsOpen = true;
            copia.Layout = null;
            return copia;
        }

        internal static bool ehTemaOrientavel(SectorConfig? setor)
        {
            // The themes whose sectors can be turned with a rotation; ajustarDirecaoVertical and
            // alinharRotacao act only on these.
            return setor != null && (setor.Theme == Strings.BnL() || setor.Theme == Strings.zZ() || setor.Theme == Strings.Bnl() || setor.Theme == Strings.BnM());
        }

        // Direção horizontal (uma das quatro faces laterais).
        internal static bool ehLateral(string? direcao)
        {
            return direcao == Strings.BNZ() || direcao == Strings.BNY() || direcao == Strings.Bne() || direcao == Strings.BnB();
        }

        internal static bool ignoraRotacao(SectorConfig setor)
        {
            // Heading and key are joined with a separator so one normalized keyword search covers
            // both names. Sectors that touch a support, or match these keywords, keep their
            // current rotation.
            return encostaNoSuporte(setor) || contemAlgum(setor.Heading + Strings.es() + setor.Key, Strings.Bnm(), Strings.BnN(), Strings.Bnn(), Strings.BnO(), Strings.Bno(), Strings.BnP(), Strings.Bnp(), Strings.BnQ(), Strings.Tv());
        }

        internal static Vector3 normalLocal(SectorConfig setor)
        {
            // Derives the sector's current facing from the rotation stored in Maximums; only the
            // third output, the normal, is used.
            ShapeBuilder.BuildOrientation(setor.Maximums, out _, out _, out Vector3 normal);
            return normal;
        }

        /// <summary>
        /// Picks the axis with the largest absolute component and returns the canonical direction
        /// on its sign. Ties favour X, then Y, and a zero component counts as negative. For
        /// example, (0.2,-0.9,0.1) gives the -Y direction.
        /// </summary>
        internal static string direcaoDominante(Vector3 v)
        {
            double ax = Math.Abs(v.X);
            double ay = Math.Abs(v.Y);
            double az = Math.Abs(v.Z);
            if (ax >= ay && ax >= az)
            {
                return v.X > 0 ? Strings.BnB() : Strings.Bne();
            }
            if (ay >= az)
            {
                return v.Y > 0 ? Strings.BNY() : Strings.BNZ();
            }
            return v.Z > 0 ? Strings.BNN() : Strings.Bnh();
        }

        /// <summary>
        /// Gives the three values written into Maximums so the sector faces the requested
        /// direction. The +Z direction and any unknown value get all zeros.
        /// </summary>
        internal static double[] rotacaoParaDirecao(string? direcao)
        {
            if (direcao == Strings.BnB()) return new double[] { 0, 90, 0 };
            if (direcao == Strings.Bne()) return new double[] { 0, -90, 0 };
            if (direcao == Strings.BNZ()) return new double[] { 90, 0, 0 };
            if (direcao == Strings.BNY()) return new double[] { -90, 0, 0 };
            if (direcao == Strings.Bnh()) return new double[] { 180, 0, 0 };
            return new double[3];
        }

        /// <summary>
        /// Only ±Z anchors on orientable targets are adjusted, and only when the target's normal is
        /// not mostly vertical (|Z| at most 0.5). In that case "on top" means the face the target
        /// points at. A target with normal (0,-1,0) turns the +Z direction into -Y, and the -Z
        /// direction uses the negated normal, giving +Y.
        /// </summary>
        internal static string ajustarDirecaoVertical(SectorConfig alvo, string direcao)
        {
            if ((direcao != Strings.BNN() && direcao != Strings.Bnh()) || !ehTemaOrientavel(alvo))
            {
                return direcao;
            }
            Vector3 normal = normalLocal(alvo);
            if (Math.Abs(normal.Z) > 0.5)
            {
                return direcao;
            }
            return direcaoDominante(direcao == Strings.BNN() ? normal : normal * -1d);
        }

        /// <summary>
        /// Rotates an orientable sector so it faces a lateral anchor direction. A dot product above
        /// 0.98, within about 11 degrees, counts as already aligned. When it does rotate, Maximums
        /// is overwritten and a log line holding the old and new rotation is returned. Null means
        /// nothing changed.
        /// </summary>
        internal static string? alinharRotacao(SectorConfig setor, string direcao)
        {
            if (!ehTemaOrientavel(setor) || !ehLateral(direcao) || ignoraRotacao(setor))
            {
                return null;
            }
            Vector3 alvo = vetorDirecao(direcao);
            if (Math.Abs(normalLocal(setor).Dot(alvo)) > 0.98)
            {
                return null;
            }
            string anterior = Strings.qY() + string.Join(Strings.dr(), (setor.Maximums ?? new double[3]).Select(formatarCoord)) + Strings.ss();
            setor.Maximums = rotacaoParaDirecao(direcao);
            return Strings.RB() + setor.Heading + Strings.aMP() + setor.Theme + Strings.Bnq() + LengthSettings.ReplaceEmptyWithDefault(direcao) + Strings.BnR() + anterior + Strings.Bnr() + string.Join(Strings.dr(), setor.Maximums.Select(formatarCoord)) + Strings.BnS();
        }

        private static bool ehPlacaFina(SectorConfig setor, double tamU, double tamV, double espessura)
        {
            // A panel counts as thin when its depth along the anchor axis is under 35% of its
            // smaller face size, so 600 by 400 with 18 depth qualifies because 18 is less than
            // 140. It must also have one of three themes and match none of the excluded keywords.
            if (setor.Theme == Strings.aTH() || setor.Theme == Strings.Bns() || setor.Theme == Strings.BnT())
            {
                if (espessura < 0.35 * Math.Min(tamU, tamV))
                {
                    return !contemAlgum(setor.Heading + Strings.es() + setor.Key, Strings.Bnt(), Strings.BnU(), Strings.Bnu(), Strings.rW(), Strings.BnV(), Strings.Zq(), Strings.Bnv(), Strings.BnW(), Strings.Bnw(), Strings.BnX(), Strings.Bnx(), Strings.ZN(), Strings.BnY(), Strings.Bny());
                }
            }
            return false;
        }

        public static List<string> ResolverAncoragens(ChartSettings? config)
        {
            var log = new List<string>();
            if (config == null)
            {
                return log;
            }

            // If several sectors share a key, ignoring case, the first one in Sectors wins, so
            // later duplicates can never be anchor targets.
            var porChave = new Dictionary<string, SectorConfig>(StringComparer.OrdinalIgnoreCase);
            foreach (var setor in config.Sectors)
            {
                if (!porChave.ContainsKey(setor.Key))
                {
                    porChave[setor.Key] = setor;
                }
            }

            // Marks sectors as 1 while they are being resolved and 2 once they are finished. A
            // sector found at 1 again means the anchors form a cycle.
            var estado = new Dictionary<SectorConfig, int>();
            // Holds null for sectors that have no unlocked panels, so they are not rebuilt again.
            // Entries must be dropped or replaced whenever a sector is rotated or moved.
            var cacheLimites = new Dictionary<SectorConfig, Tuple<Vector3, Vector3>?>();

            Tuple<Vector3, Vector3>? obterLimites(SectorConfig setor)
            {
                if (cacheLimites.TryGetValue(setor, out var limites))
                {
                    return limites;
                }
                limites = CalcularLimites(setor, out Vector3 min, out Vector3 max) ? Tuple.Create(min, max) : null;
                cacheLimites[setor] = limites;
                return limites;
            }

            void resolver(SectorConfig setor)
            {
                // In a cycle A→B→A, the inner call finds A still at 1, clears A's anchor and
                // returns. B is then placed against A. Back in A, the check on Style finds it
                // cleared and skips placement, so each cycle loses exactly one anchor.
                if (estado.TryGetValue(setor, out int situacao))
                {
                    if (situacao == 1)
                    {
                        log.Add(Strings.RB() + setor.Heading + Strings.cNp());
                        setor.Style = null;
                    }
                    return;
                }

                estado[setor] = 1;
                var ancora = setor.Style;
                if (ancora != null)
                {
                    string? direcao = NormalizarDirecao(ancora.Prefix);
                    // An anchor whose title names no known sector, or names the sector itself, is
                    // logged and removed.
                    if (!porChave.TryGetValue(ancora.Title ?? Strings.q(), out var alvo) || alvo == setor)
                    {
                        log.Add(Strings.RB() + setor.Heading + Strings.cNQ() + ancora.Title + Strings.cNq());
                        setor.Style = null;
                    }
                    else if (direcao == null)
                    {
                        log.Add(Strings.RB() + setor.Heading + Strings.cNR() + ancora.Prefix + Strings.cNr());
                        setor.Style = null;
                    }
                    else
                    {
                        // The canonical spelling is written back before the target is resolved, so
                        // later calls, and bounds taken from ShapeBuilder, see the normalized
                        // value.
                        ancora.Prefix = direcao;
                        // The target is placed before this sector so that the bounds read below
                        // describe its final position.
                        resolver(alvo);
                        // Style can be cleared during the recursion by cycle detection, so it is
                        // checked again here.
                        if (setor.Style != null)
                        {
                            string ajustada = ajustarDirecaoVertical(alvo, direcao);
                            if (ajustada != direcao)
                            {
                                log.Add(Strings.RB() + setor.Heading + Strings.cNS() + LengthSettings.ReplaceEmptyWithDefault(direcao) + Strings.BNx() + alvo.Heading + Strings.BOB() + LengthSettings.ReplaceEmptyWithDefault(ajustada) + Strings.F());
                                ancora.Prefix = direcao = ajustada;
                            }

                            string? rotacao = alinharRotacao(setor, direcao);
                            if (rotacao != null)
                            {
                                log.Add(rotacao);
                                // The rotation changes the sector's box, so the cached bounds are
                                // dropped and rebuilt on the next lookup.
                                cacheLimites.Remove(setor);
                            }

                            var limitesAlvo = obterLimites(alvo);
                            var limitesSetor = obterLimites(setor);
                            if (limitesAlvo != null && limitesSetor != null)
                            {
                                Vector3 alvoMin = limitesAlvo.Item1;
                                Vector3 alvoMax = limitesAlvo.Item2;
                                Vector3 setorMin = limitesSetor.Item1;
                                Vector3 setorMax = limitesSetor.Item2;
                                eixosDominantes(direcao, out int k, out int u, out int v);
                                double tamU = coordenada(setorMax, u) - coordenada(setorMin, u);
                                double tamV = coordenada(setorMax, v) - coordenada(setorMin, v);
                                double tamK = coordenada(setorMax, k) - coordenada(setorMin, k);
                                double posU = posicaoNoEixo(coordenada(alvoMin, u), coordenada(alvoMax, u), tamU, ancora.MinMm, ancora.StepMm, ancora.Suffix);
                                double posV = posicaoNoEixo(coordenada(alvoMin, v), coordenada(alvoMax, v), tamV, ancora.MaxMm, ancora.NominalMm, ancora.Suffix);
                                // On the positive side the sector's minimum sits at the target's
                                // maximum plus the gap. On the negative side its maximum must end
                                // at the target's minimum minus the gap, so the sector's own depth
                                // tamK is also subtracted from its minimum.
                                double posK = ehSentidoPositivo(direcao) ? coordenada(alvoMax, k) + ancora.ScaleFactor : coordenada(alvoMin, k) - ancora.ScaleFactor - tamK;

                                // The offset moves the sector's current minimum corner to the
                                // wanted one on each of the three axes.
                                Vector3 deslocamento = default;
                                deslocamento = comCoordenada(deslocamento, u, posU - coordenada(setorMin, u));
                                deslocamento = comCoordenada(deslocamento, v, posV - coordenada(setorMin, v));
                                deslocamento = comCoordenada(deslocamento, k, posK - coordenada(setorMin, k));
                                // Moves smaller than 1e-6 are skipped, so a sector already in
                                // place is left untouched. Shifting the cached box keeps later
                                // lookups from rebuilding the model.
                                if (deslocamento.Magnitude > 1e-06)
                                {
                                    aplicarDeslocamento(setor, deslocamento);
                                    cacheLimites[setor] = Tuple.Create(setorMin + deslocamento, setorMax + deslocamento);
                                }

                                double larguraAlvoU = coordenada(alvoMax, u) - coordenada(alvoMin, u);
                                double larguraAlvoV = coordenada(alvoMax, v) - coordenada(alvoMin, v);
                                if (!setor.IsVoid && ehPlacaFina(setor, tamU, tamV, tamK))
                                {
                                    // Warns, without resizing, when a thin panel is wider than the
                                    // face it sits on. The tolerance is the larger of 5 or 2%, so
                                    // a face 1000 wide allows up to 1020.
                                    if (tamU > larguraAlvoU + Math.Max(5, larguraAlvoU * 0.02) || tamV > larguraAlvoV + Math.Max(5, larguraAlvoV * 0.02))
                                    {
                                        log.Add(string.Format(InvCult, Strings.cNs(), setor.Heading, tamU, tamV, LengthSettings.ReplaceEmptyWithDefault(direcao), alvo.Heading, larguraAlvoU, larguraAlvoV));
                                    }
                                }
                            }
                        }
                    }
                }
                estado[setor] = 2;
            }

            foreach (var setor in config.Sectors)
            {
                resolver(setor);
            }

            // Series are handled after every sector has been placed, so their points use final
            // target positions. The anchor is removed when the target is unknown or the direction
            // is invalid.
            foreach (var serie in config.Series)
            {
                var ancora = serie.Appearance;
                if (ancora == null)
                {
                    continue;
                }

                string? direcao = NormalizarDirecao(ancora.Prefix);
                if (!porChave.TryGetValue(ancora.Title ?? Strings.q(), out var alvo) || direcao == null)
                {
                    log.Add(Strings.aoh() + serie.Title + Strings.BnZ() + ancora.Title + Strings.Bnz() + ancora.Prefix + Strings.BOA());
                    serie.Appearance = null;
                    continue;
                }

                string ajustada = ajustarDirecaoVertical(alvo, direcao);
                if (ajustada != direcao)
                {
                    log.Add(Strings.aoh() + serie.Title + Strings.BOa() + LengthSettings.ReplaceEmptyWithDefault(direcao) + Strings.BNx() + alvo.Heading + Strings.BOB() + LengthSettings.ReplaceEmptyWithDefault(ajustada) + Strings.F());
                    direcao = ajustada;
                }
                ancora.Prefix = direcao;

                var limitesAlvo = obterLimites(alvo);
                // Without target bounds the series keeps its previous Bounds and DefaultValues,
                // though its Prefix has already been updated.
                if (limitesAlvo == null)
                {
                    continue;
                }

                Vector3 ponto = CalcularPontoDeAncoragem(limitesAlvo.Item1, limitesAlvo.Item2, ancora);
                // The point is stored rounded to two decimals, and the face's outward unit normal
                // replaces DefaultValues.
                serie.Bounds = new[] { Math.Round(ponto.X, 2), Math.Round(ponto.Y, 2), Math.Round(ponto.Z, 2) };
                Vector3 normal = vetorDirecao(direcao);
                serie.DefaultValues = new[] { normal.X, normal.Y, normal.Z };
                if (serie.Data != null)
                {
                    Vector3 dados = Vector3.FromArray(serie.Data);
                    // Data is only compared here, never changed. A warning is logged when its
                    // direction is more than about 18 degrees off the face normal (dot under
                    // 0.95).
                    if (dados.Magnitude > 1e-06 && dados.Normalized.Dot(normal) < 0.95)
                    {
                        log.Add(string.Concat(new[]
                        {
                            Strings.aoh(), serie.Title, Strings.BOb(), dados.Normalized.ToString(), Strings.BOC(),
                            LengthSettings.ReplaceEmptyWithDefault(direcao), Strings.BNx(), alvo.Heading, Strings.BOc(),
                            normal.ToString(), Strings.BOD()
                        }));
                    }
                }
            }
            return log;
        }

        /// <summary>
        /// Only the text is normalized; each key is searched as a plain substring of that result.
        /// </summary>
        private static bool contemAlgum(string texto, params string[] chaves)
        {
            string normalizado = normalizarPadraoNomenclatura(texto);
            return chaves.Any(c => normalizado.Contains(c));
        }

        internal static bool encostaNoSuporte(SectorConfig setor)
        {
            return contemAlgum(setor.Heading + Strings.es() + setor.Key, Strings.BOd(), Strings.BOE(), Strings.BOe(), Strings.BOF(), Strings.BOf());
        }

        /// <summary>
        /// True when either name, normalized, matches the pattern, or when the joined names contain
        /// one of the keywords.
        /// </summary>
        internal static bool ficaAbaixo(SectorConfig setor)
        {
            return RxPadraoNomenclatura.IsMatch(normalizarPadraoNomenclatura(setor.Heading))
                   || RxPadraoNomenclatura.IsMatch(normalizarPadraoNomenclatura(setor.Key))
                   || contemAlgum(setor.Heading + Strings.es() + setor.Key, Strings.BOG(), Strings.BOg(), Strings.BOH(), Strings.BOh(), Strings.BOI());
        }

        internal static bool ficaAcima(SectorConfig setor)
        {
            return contemAlgum(setor.Heading + Strings.es() + setor.Key, Strings.Bnc(), Strings.BNN(), Strings.BOi(), Strings.BOJ(), Strings.Bnj());
        }

        internal static bool ehSuporte(SectorConfig setor)
        {
            return contemAlgum(setor.Heading + Strings.es() + setor.Key, Strings.BOj(), Strings.BOK(), Strings.TX(), Strings.aIM());
        }

        /// <summary>
        /// Gap between the two intervals on one axis, and 0 when they overlap or touch. A on [0,10]
        /// and B on [15,20] give 5.
        /// </summary>
        private static double folgaNoEixo(Vector3 minA, Vector3 maxA, Vector3 minB, Vector3 maxB, int eixo)
        {
            return Math.Max(0, Math.Max(coordenada(minB, eixo) - coordenada(maxA, eixo), coordenada(minA, eixo) - coordenada(maxB, eixo)));
        }

        /// <summary>
        /// Euclidean distance between the closest points of two boxes, and 0 when they intersect.
        /// Passing the same point as both corners measures a point against a box.
        /// </summary>
        private static double distanciaEntreCaixas(Vector3 minA, Vector3 maxA, Vector3 minB, Vector3 maxB)
        {
            double dx = folgaNoEixo(minA, maxA, minB, maxB, 0);
            double dy = folgaNoEixo(minA, maxA, minB, maxB, 1);
            double dz = folgaNoEixo(minA, maxA, minB, maxB, 2);
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>
        /// Returns the side of B on which A lies, by the largest separation. For A with X from 110
        /// to 200 and B with X from 0 to 100, the +X test gives 10 and wins. When the boxes
        /// overlap, every value is negative and the least overlapping side wins. Ties keep the
        /// earlier of +X, -X, +Y, -Y, +Z, -Z.
        /// </summary>
        private static string direcaoRelativa(Vector3 minA, Vector3 maxA, Vector3 minB, Vector3 maxB)
        {
            string melhor = Strings.BNZ();
            double maior = double.MinValue;
            void considerar(string direcao, double valor)
            {
                if (valor > maior)
                {
                    maior = valor;
                    melhor = direcao;
                }
            }

            considerar(Strings.BnB(), minA.X - maxB.X);
            considerar(Strings.Bne(), minB.X - maxA.X);
            considerar(Strings.BNY(), minA.Y - maxB.Y);
            considerar(Strings.BNZ(), minB.Y - maxA.Y);
            considerar(Strings.BNN(), minA.Z - maxB.Z);
            considerar(Strings.Bnh(), minB.Z - maxA.Z);
            return melhor;
        }

        /// <summary>
        /// Inverse of the Bnk mode of posicaoNoEixo: the sector's position as a fraction of the
        /// free room. Target 0..100 with a sector at 20..40 has room 80 and gives 0.25, and 0 +
        /// 0.25 × 80 brings back 20. A sector at least as wide as the target gives 0.5, so it is
        /// centred.
        /// </summary>
        private static double fracaoRelativa(double inicioAlvo, double fimAlvo, double inicio, double fim)
        {
            double vaoAlvo = fimAlvo - inicioAlvo;
            double vao = fim - inicio;
            if (vaoAlvo - vao < 1e-06)
            {
                return 0.5;
            }
            return Math.Round(Math.Max(0, Math.Min(1, (inicio - inicioAlvo) / (vaoAlvo - vao))), 3);
        }

        public static List<string> AutoPosicionar(ChartSettings? config)
        {
            var log = new List<string>();
            // With fewer than two open sectors there is nothing to place against anything, so the
            // config is left untouched.
            if (config == null || config.Sectors.Count(s => s.IsOpen) < 2)
            {
                return log;
            }

            var porChave = config.Sectors
                .GroupBy(s => s.Key, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            // Every sector is given an anchor at most once per call, even if it is still reported
            // unplaced later.
            var processados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            bool moveuParaBaixo = false;

            // Each pass places at most one sector. The count plus five caps the passes even when
            // some passes make no change.
            for (int iteracao = 0; iteracao < config.Sectors.Count + 5; iteracao++)
            {
                ResolverAncoragens(config);
                ComponentList lista = LabelPlanner.PlanLabels(config, ShapeBuilder.BuildModelCore(config));
                // The sector named by the planner's caption is the reference; without one the loop
                // stops.
                SectorConfig? referencia = porChave.TryGetValue(lista.caption ?? Strings.q(), out var encontrado) ? encontrado : null;
                if (referencia == null)
                {
                    break;
                }

                // Items with status Clh come first, then other sectors, then sectors touching a
                // support. OrderBy is stable, so the planner's order settles ties.
                int prioridade(SectorConfig s)
                {
                    if (!lista.items.Any(c => c.status == Strings.Clh() && string.Equals(c.name, s.Key, StringComparison.OrdinalIgnoreCase)))
                    {
                        return encostaNoSuporte(s) ? 2 : 1;
                    }
                    return 0;
                }

                var pendentes = lista.items
                    .Where(c => (c.status == Strings.ClF() || c.status == Strings.ClG() || c.status == Strings.Clh()) && c.name.Length > 0 && !processados.Contains(c.name))
                    .Select(c => c.name)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Where(nome => porChave.ContainsKey(nome) && !string.Equals(nome, referencia.Key, StringComparison.OrdinalIgnoreCase))
                    .Select(nome => porChave[nome])
                    .OrderBy(prioridade)
                    .ToList();
                if (pendentes.Count == 0)
                {
                    break;
                }

                var setor = pendentes[0];
                processados.Add(setor.Key);
                // Sectors the planner reports with status ClF are left out of the candidate
                // targets below.
                var jaIncluidos = new HashSet<string>(lista.items.Where(c => c.status == Strings.ClF()).Select(c => c.name), StringComparer.OrdinalIgnoreCase);

                if (!CalcularLimites(setor, out Vector3 setorMin, out Vector3 setorMax))
                {
                    continue;
                }

                var candidatos = config.Sectors
                    .Where(s => s.IsOpen && !s.IsVoid && s != setor && !jaIncluidos.Contains(s.Key))
                    .Select(s => CalcularLimites(s, out Vector3 mn, out Vector3 mx) ? Tuple.Create(s, mn, mx) : null)
                    .Where(t => t != null)
                    .ToList();
                if (candidatos.Count == 0)
                {
                    continue;
                }

                Tuple<SectorConfig, Vector3, Vector3>? escolhido = null;
                string? direcao = null;
                // Order of rules: a sector meant to go below hangs under the reference (-Z). A
                // sector touching a support goes on the -Y face of a support, preferring the most
                // Z overlap, then the shortest distance. Others go on the reference's top when
                // they are no more than 20 below its maximum Z. A support goes beside the
                // reference. A rule that finds no target falls to the nearest candidate.
                if (ficaAbaixo(setor))
                {
                    escolhido = candidatos.FirstOrDefault(t => t!.Item1 == referencia);
                    direcao = Strings.Bnh();
                }
                else if (encostaNoSuporte(setor))
                {
                    var suporte = candidatos
                        .Where(t => ehSuporte(t!.Item1) && Math.Min(setorMax.Z, t.Item3.Z) - Math.Max(setorMin.Z, t.Item2.Z) > 0)
                        .OrderByDescending(t => Math.Min(setorMax.Z, t!.Item3.Z) - Math.Max(setorMin.Z, t.Item2.Z))
                        .ThenBy(t => distanciaEntreCaixas(setorMin, setorMax, t!.Item2, t.Item3))
                        .FirstOrDefault();
                    if (suporte == null)
                    {
                        suporte = candidatos
                            .Where(t => ehSuporte(t!.Item1))
                            .OrderBy(t => distanciaEntreCaixas(setorMin, setorMax, t!.Item2, t.Item3))
                            .FirstOrDefault();
                    }
                    escolhido = suporte;
                    if (escolhido != null)
                    {
                        direcao = Strings.BNZ();
                    }
                }
                else
                {
                    var acima = ficaAcima(setor) ? candidatos.FirstOrDefault(t => t!.Item1 == referencia) : null;
                    if (acima != null && setorMin.Z >= acima.Item3.Z - 20)
                    {
                        escolhido = acima;
                        direcao = Strings.BNN();
                    }
                    else if (ehSuporte(setor))
                    {
                        var vizinho = candidatos.FirstOrDefault(t => t!.Item1 == referencia);
                        if (vizinho != null)
                        {
                            escolhido = vizinho;
                            direcao = direcaoRelativa(setorMin, setorMax, vizinho.Item2, vizinho.Item3);
                        }
                    }
                }

                if (escolhido == null)
                {
                    escolhido = candidatos
                        .OrderBy(t => distanciaEntreCaixas(setorMin, setorMax, t!.Item2, t.Item3))
                        .ThenByDescending(t => t!.Item1 == referencia ? 1 : 0)
                        .First()!;
                    direcao = direcaoRelativa(setorMin, setorMax, escolhido.Item2, escolhido.Item3);
                }

                eixosDominantes(direcao, out _, out int u, out int v);
                // The fractions record where the sector sits now relative to the target on the
                // face axes. Re-resolving therefore keeps its place on the face and only snaps it
                // against the target.
                var ancora = new LengthSettings
                {
                    Title = escolhido.Item1.Key,
                    Prefix = direcao,
                    Suffix = Strings.Bnk(),
                    IsEnabled = true,
                    MinMm = fracaoRelativa(coordenada(escolhido.Item2, u), coordenada(escolhido.Item3, u), coordenada(setorMin, u), coordenada(setorMax, u)),
                    MaxMm = fracaoRelativa(coordenada(escolhido.Item2, v), coordenada(escolhido.Item3, v), coordenada(setorMin, v), coordenada(setorMax, v))
                };
                if (encostaNoSuporte(setor))
                {
                    // Keeps support-touching sectors from sitting flush with a face edge, for
                    // example 0 becomes 0.05 and 1 becomes 0.95.
                    ancora.MinMm = Math.Max(0.05, Math.Min(0.95, ancora.MinMm.GetValueOrDefault(0.5)));
                    ancora.MaxMm = Math.Max(0.05, Math.Min(0.95, ancora.MaxMm.GetValueOrDefault(0.5)));
                }

                // Copied before the anchor is applied so the log can report how far
                // ResolverAncoragens moved the sector.
                double[] minimosAntes = (double[])setor.Minimums.Clone();
                setor.Style = ancora;
                if (direcao == Strings.Bnh())
                {
                    moveuParaBaixo = true;
                }

                if (setor.Theme == Strings.aTH())
                {
                    // Only unrotated, non-void sectors are shrunk. An axis is cut to the target's
                    // size when it is bigger than both the target and the config limit for that
                    // axis, by more than the larger of 10 or 3%. A target of 600 allows 618, so
                    // 650 becomes 600 when the limit is also passed. A value is only replaced when
                    // the sector already has that key.
                    if (setor.Maximums.All(x => Math.Abs(x) < 1e-06) && !setor.IsVoid)
                    {
                        foreach (int eixo in new[] { u, v })
                        {
                            double tamanho = coordenada(setorMax, eixo) - coordenada(setorMin, eixo);
                            double tamanhoAlvo = coordenada(escolhido.Item3, eixo) - coordenada(escolhido.Item2, eixo);
                            double? limite = eixo == 1 ? config.MaxValue : eixo == 0 ? config.MinValue : config.StepSize;
                            string chave = eixo == 1 ? Strings.BOk() : eixo == 0 ? Strings.BNQ() : Strings.BNP();
                            if (tamanho > tamanhoAlvo + Math.Max(10, tamanhoAlvo * 0.03))
                            {
                                if (!limite.HasValue || tamanho > limite.Value + Math.Max(10, limite.Value * 0.03))
                                {
                                    if (setor.Values.ContainsKey(chave))
                                    {
                                        log.Add(string.Format(InvCult, Strings.BOL(), setor.Heading, chave, setor.Values[chave], tamanhoAlvo, LengthSettings.ReplaceEmptyWithDefault(direcao), escolhido.Item1.Heading));
                                        setor.Values[chave] = Math.Round(tamanhoAlvo, 1);
                                    }
                                }
                            }
                        }
                    }
                }

                ResolverAncoragens(config);
                var deslocamento = new Vector3(setor.Minimums[0] - minimosAntes[0], setor.Minimums[1] - minimosAntes[1], setor.Minimums[2] - minimosAntes[2]);
                log.Add(string.Format(InvCult, Strings.BOl(), setor.Heading, LengthSettings.ReplaceEmptyWithDefault(direcao), escolhido.Item1.Heading,
                    formatarDim(ancora.MinMm.GetValueOrDefault(0.5)), formatarDim(ancora.MaxMm.GetValueOrDefault(0.5)),
                    deslocamento.Magnitude > 0.5 ? string.Format(InvCult, Strings.BOM(), deslocamento.X, deslocamento.Y, deslocamento.Z) : Strings.q()));
            }

            // If anything was hung below and the currency code starts with neither prefix, a model
            // dipping under Z = -1 is lifted whole. A minimum Z of -40 raises every sector and
            // series point by 40.
            if (moveuParaBaixo && !config.CurrencyCode.StartsWith(Strings.aFy()) && !config.CurrencyCode.StartsWith(Strings.aFZ()))
            {
                Model modelo = ShapeBuilder.BuildModelCore(config);
                if (modelo.IsValid && modelo.Min.Z < -1)
                {
                    double elevacao = -modelo.Min.Z;
                    foreach (var setor in config.Sectors)
                    {
                        aplicarDeslocamento(setor, new Vector3(0, 0, elevacao));
                    }
                    foreach (var serie in config.Series)
                    {
                        serie.Bounds = new[] { serie.Bounds[0], serie.Bounds[1], serie.Bounds[2] + elevacao };
                    }
                    ResolverAncoragens(config);
                    log.Add(string.Format(InvCult, Strings.BOm(), elevacao));
                }
            }

            // Series reported with status ClN get a new anchor, matched to the item by title
            // ignoring case.
            foreach (var item in LabelPlanner.PlanLabels(config, ShapeBuilder.BuildModelCore(config)).items.Where(c => c.status == Strings.ClN()))
            {
                var serie = config.Series.FirstOrDefault(s => string.Equals(s.Title, item.category, StringComparison.OrdinalIgnoreCase));
                if (serie == null)
                {
                    continue;
                }

                Vector3 posicao = Vector3.FromArray(serie.Bounds);
                Vector3 normal = Vector3.FromArray(serie.DefaultValues).Normalized;
                var candidatos = config.Sectors
                    .Where(s => s.IsOpen && !s.IsVoid)
                    .Select(s => CalcularLimites(s, out Vector3 mn, out Vector3 mx) ? Tuple.Create(s, mn, mx) : null)
                    .Where(t => t != null)
                    .ToList();
                if (candidatos.Count == 0)
                {
                    continue;
                }

                Tuple<SectorConfig, Vector3, Vector3>? melhor = null;
                string? melhorDirecao = null;
                double menorDistancia = double.MaxValue;
                foreach (var candidato in candidatos)
                {
                    foreach (string direcao in DirecoesValidas)
                    {
                        // Faces facing more than about 45 degrees away from the series normal are
                        // skipped (dot under 0.7). For each remaining face, the series point is
                        // clamped onto it and the closest face wins.
                        if (vetorDirecao(direcao).Dot(normal) < 0.7)
                        {
                            continue;
                        }

                        eixosDominantes(direcao, out int k, out int u, out int v);
                        double posK = ehSentidoPositivo(direcao) ? coordenada(candidato!.Item3, k) : coordenada(candidato!.Item2, k);
                        double posU = Math.Max(coordenada(candidato.Item2, u), Math.Min(coordenada(candidato.Item3, u), coordenada(posicao, u)));
                        double posV = Math.Max(coordenada(candidato.Item2, v), Math.Min(coordenada(candidato.Item3, v), coordenada(posicao, v)));
                        double distancia = (comCoordenada(comCoordenada(comCoordenada(default, k, posK), u, posU), v, posV) - posicao).Magnitude;
                        if (distancia < menorDistancia)
                        {
                            menorDistancia = distancia;
                            melhor = candidato;
                            melhorDirecao = direcao;
                        }
                    }
                }

                if (melhor == null)
                {
                    // No face was close enough in angle, so the nearest box is used and the side
                    // is taken from where the point lies.
                    melhor = candidatos.OrderBy(t => distanciaEntreCaixas(posicao, posicao, t!.Item2, t.Item3)).First()!;
                    melhorDirecao = direcaoRelativa(posicao, posicao, melhor.Item2, melhor.Item3);
                }

                eixosDominantes(melhorDirecao, out _, out int eixoU, out int eixoV);

                // The point's clamped fraction along the target's span on one face axis, rounded
                // to three places. A flat span gives 0.5.
                double fracao(Vector3 min, Vector3 max, int eixo)
                {
                    double vao = coordenada(max, eixo) - coordenada(min, eixo);
                    if (vao < 1e-06)
                    {
                        return 0.5;
                    }
                    return Math.Round(Math.Max(0, Math.Min(1, (coordenada(posicao, eixo) - coordenada(min, eixo)) / vao)), 3);
                }

                serie.Appearance = new LengthSettings
                {
                    Title = melhor.Item1.Key,
                    Prefix = melhorDirecao,
                    MinMm = fracao(melhor.Item2, melhor.Item3, eixoU),
                    MaxMm = fracao(melhor.Item2, melhor.Item3, eixoV),
                    IsEnabled = true
                };
                // Resolving writes the anchored point into Bounds and the face normal into
                // DefaultValues, which the log line then reports.
                ResolverAncoragens(config);
                log.Add(string.Format(InvCult, Strings.BON(), serie.Title, LengthSettings.ReplaceEmptyWithDefault(melhorDirecao), melhor.Item1.Heading, item.size, serie.Bounds[0], serie.Bounds[1], serie.Bounds[2]));
            }
            return log;
        }
    }
}
