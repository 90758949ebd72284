/*
 * Reads a JSON rename list into validated rows, then simulates those rows against a snapshot of
 * catalog names to produce a per-row plan without touching the caller's data. ParseRenameList
 * turns each list item into a RenameRow and either keeps it or records a numbered error.
 * BuildRenamePlan then sorts the kept rows by priority and line number and applies each one in
 * turn to a cloned RenameState. Because the clone is changed in place, a later row sees the effect
 * of earlier ones; for example, a family deleted first can no longer be the target of a type
 * rename. Each sorted row yields one PlannedChange saying whether it applied, was already in
 * place, or why it was refused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Hydraulics;
using Strings = Resources.Strings;

namespace Catalog
{
    internal static class RenamePlanner
    {
        public const string BaseMarker = "MONTAR_BASE";
        public const string RenameListFileName = "MONTAR_BASE_2_lista_renomear.json";
        public const string RenameListPrefix = "RENOMEAR_LISTA_";
        public const string RenameAction = "renomear";
        public const string DeleteFamilyAction = "excluir_familia";
        public const string ReplaceMaterialAction = "substituir_material";
        public const string RecreateSegmentAction = "recriar_segmento";
        public const string FamilyKey = "familia";
        public const string FamilyTypeKey = "tipo_familia";
        public const string MaterialKey = "material";
        public const string SegmentKey = "segmento";
        public const string ScheduleKey = "schedule";
        public const string InvalidNameChars = "{}[]|;<>?`~\\:";

        public static readonly string[] KnownActions = new[]
        {
            Strings.RenameActionName(), Strings.DeleteFamilyActionName(),
            Strings.ReplaceMaterialActionName(), Strings.RecreateSegmentActionName()
        };

        public static readonly string[] ScopedKinds = new[]
        {
            Strings.FamilyKind(), Strings.TypeKind(), Strings.AuxiliaryKind(),
            Strings.SegmentMaterialKind(), Strings.ExtraKind(), Strings.MaterialKind()
        };

        // ------------------------------------------------------------- model

        internal sealed class RenameRow
        {
            /// <summary>
            /// One-based position of the item in the source list, used in error text and as the
            /// tie-breaker when rows share a priority.
            /// </summary>
            public int LineNumber;
            public string Action = Strings.Empty();
            public string Scope = Strings.Empty();
            public string Kind = Strings.Empty();
            public string Category = Strings.Empty();
            /// <summary>
            /// Holds the item's old-name field trimmed and lower-cased, so it must be 40 lowercase
            /// hex characters to pass parsing; it is also the key looked up in the RenameState
            /// dictionaries.
            /// </summary>
            public string OldName = Strings.Empty();
            public string Reference = Strings.Empty();
            public string NewName = Strings.Empty();
            public string FamilyName = Strings.Empty();
            public string TypeFamily = Strings.Empty();
            public string Material = Strings.Empty();
            public string Segment = Strings.Empty();
            public string Schedule = Strings.Empty();

            /// <summary>
            /// True when Scope equals the active-scope resource string; SortByPriority keeps only
            /// rows for which this holds, so rows in any other scope never reach the plan.
            /// </summary>
            public bool IsUnchanged
            {
                get { return Scope == Strings.ActiveScope(); }
            }
        }

        internal sealed class ParseResult
        {
            public string Title = Strings.Empty();
            public string Version = Strings.Empty();
            public List<RenameRow> ValidRows = new List<RenameRow>();
            public List<string> Errors = new List<string>();
        }

        /// <summary>
        /// Outcome for one row: Applied with Unchanged means the target name was already there,
        /// Reassigned marks a segment that stayed in use, and Message carries the reason for any
        /// refusal.
        /// </summary>
        internal sealed class PlannedChange
        {
            public RenameRow Row;
            public bool Applied;
            public bool Unchanged;
            public bool Reassigned;
            public string Message = Strings.Empty();
        }

        /// <summary>
        /// Name tables the plan is checked against, mostly keyed by the lower-cased identity
        /// strings found in RenameRow.OldName and FamilyName.
        /// </summary>
        internal sealed class RenameState
        {
            public Dictionary<string, string> FamilyNames = new Dictionary<string, string>();
            public Dictionary<string, int> UsageCounts = new Dictionary<string, int>();
            public HashSet<string> ProtectedNames = new HashSet<string>();
            /// <summary>
            /// Type names grouped by the identity of their owning family; deleting a family in the
            /// plan drops its whole inner dictionary.
            /// </summary>
            public Dictionary<string, Dictionary<string, string>> TypeNamesByFamily = new Dictionary<string, Dictionary<string, string>>();
            public Dictionary<string, Dictionary<string, string>> NamesByScope = new Dictionary<string, Dictionary<string, string>>();
            public Dictionary<string, int> SegmentCounts = new Dictionary<string, int>();

            /// <summary>
            /// Returns the name table for a scope, creating and storing an empty one on first use,
            /// so a lookup alone can add an empty scope to the state.
            /// </summary>
            public Dictionary<string, string> GetOrAddScope(string escopo)
            {
                Dictionary<string, string> nomes;
                if (!NamesByScope.TryGetValue(escopo, out nomes))
                {
                    nomes = new Dictionary<string, string>();
                    NamesByScope[escopo] = nomes;
                }
                return nomes;
            }

            /// <summary>
            /// Copies every dictionary and set, including each inner dictionary one level down, so
            /// changes to the copy's tables do not reach this instance; the string values
            /// themselves are shared.
            /// </summary>
            public RenameState Clone()
            {
                var copia = new RenameState();
                copia.FamilyNames = new Dictionary<string, string>(FamilyNames);
                copia.UsageCounts = new Dictionary<string, int>(UsageCounts);
                copia.ProtectedNames = new HashSet<string>(ProtectedNames);
                copia.SegmentCounts = new Dictionary<string, int>(SegmentCounts);

                foreach (var par in TypeNamesByFamily)
                    copia.TypeNamesByFamily[par.Key] = new Dictionary<string, string>(par.Value);

                foreach (var escopo in NamesByScope)
                    copia.NamesByScope[escopo.Key] = new Dictionary<string, string>(escopo.Value);

                return copia;
            }
        }

        // ---------------------------------------------------------- helpers

        public static string BuildDecoratedName(string nome, bool comSufixo)
        {
            // Joins the decorated-name prefix, the name and, only when comSufixo is true, the
            // suffix.
            return Strings.DecoratedNamePrefix() + nome + (comSufixo ? Strings.DecoratedNameSuffix() : Strings.Empty());
        }

        /// <summary>
        /// Keeps each character of nome that appears in the NameCharacters resource, at most once
        /// and in first-seen order; with null input it returns an empty string. ValidarNome reports
        /// whatever this returns as offending characters.
        /// </summary>
        public static string KeepAllowedChars(string nome)
        {
            var sb = new StringBuilder();
            string texto = nome ?? Strings.Empty();
            foreach (char c in texto)
            {
                if (Strings.NameCharacters().IndexOf(c) >= 0 && sb.ToString().IndexOf(c) < 0)
                    sb.Append(c);
            }
            return sb.ToString();
        }

        public static string NormalizeKey(string texto)
        {
            // Comparison key for names: null becomes empty, then NFC normalisation, trimming and
            // invariant lower-casing, so "Pipe " and "pipe" give the same key.
            return (texto ?? Strings.Empty()).Normalize(NormalizationForm.FormC).Trim().ToLowerInvariant();
        }

        private static bool IdentidadeOk(string identidade)
        {
            // Accepts only strings of exactly 40 characters where each is 0-9 or a-f; uppercase
            // hex fails, which is why the parser lower-cases identity fields first.
            return identidade != null && identidade.Length == 40 && identidade.All(Hexa);
        }

        private static bool Hexa(char c) { return (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'); }

        /// <summary>
        /// Reads one field as text, giving the empty resource string when the dictionary is null,
        /// the key is absent or the value is null, and Convert.ToString otherwise.
        /// </summary>
        private static string Text(Dictionary<string, object> item, string chave)
        {
            object valor;
            return item == null || !item.TryGetValue(chave, out valor) || valor == null
                ? Strings.Empty() : Convert.ToString(valor);
        }

        // ---------------------------------------------------------- leitura

        public static ParseResult ParseRenameList(string json)
        {
            // Lifts the length limit and bounds nesting depth at 64 levels before deserialising
            // the whole text.
            var serializer = new JsonSerializer();
            serializer.SetMaxJsonLength(int.MaxValue);
            serializer.SetMaxRecursionDepth(64);
            var doc = serializer.Deserialize(json) as Dictionary<string, object>;
            // A document that is not a JSON object, or lacks an array under the list key, stops
            // parsing with InvalidDataException; problems with single items are collected instead.
            if (doc == null)
                throw new InvalidDataException(Strings.ListNotAnObject());

            object listaObj;
            if (!doc.TryGetValue(Strings.ListKey(), out listaObj) || !(listaObj is object[]))
                throw new InvalidDataException(Strings.ListMissing());

            var resultado = new ParseResult
            {
                Title = Text(doc, Strings.TitleKey()),
                Version = Text(doc, Strings.VersionKey()),
            };

            int indice = 0;
            foreach (var bruto in (object[])listaObj)
            {
                indice++;
                var item = bruto as Dictionary<string, object>;
                if (item == null)
                {
                    resultado.Errors.Add(Strings.ItemPrefix() + indice.ToString() + Strings.ItemNotAnObject());
                    continue;
                }

                // Action, Scope, Kind, OldName, FamilyName and Material are trimmed; the identity
                // fields are also lower-cased. NewName is left raw so ValidarNome can later reject
                // outer spaces.
                var row = new RenameRow
                {
                    LineNumber = indice,
                    Action = Text(item, Strings.ActionField()).Trim(),
                    Scope = Text(item, Strings.ScopeField()).Trim(),
                    Kind = Text(item, Strings.KindField()).Trim(),
                    Category = Text(item, Strings.CategoryField()),
                    OldName = Text(item, Strings.OldNameField()).Trim().ToLowerInvariant(),
                    Reference = Text(item, Strings.ReferenceField()),
                    NewName = Text(item, Strings.NewNameField()),
                    FamilyName = Text(item, Strings.FamilyNameField()).Trim().ToLowerInvariant(),
                    TypeFamily = Text(item, Strings.FamilyKind()),
                    Material = Text(item, Strings.MaterialField()).Trim().ToLowerInvariant(),
                    Segment = Text(item, Strings.SegmentField()),
                    Schedule = Text(item, Strings.ScheduleField()),
                };

                // Checks run in order and only the first failure is reported; for example, an
                // unknown action hides a bad old identity on the same item.
                string problema = null;
                if (!KnownActions.Contains(row.Action))
                    problema = Strings.UnknownActionPrefix() + row.Action + Strings.QuoteClose();
                else if (!IdentidadeOk(row.OldName))
                    problema = Strings.InvalidOldName();
                else if (row.Action == Strings.RenameActionName() && !ScopedKinds.Contains(row.Kind) && row.IsUnchanged)
                    problema = Strings.UnknownKindPrefix() + row.Kind + Strings.UnknownKindSuffix();
                else if (row.Action == Strings.RenameActionName() && row.Kind == Strings.TypeKind() && !IdentidadeOk(row.FamilyName))
                    problema = Strings.InvalidFamilyName();
                else if (row.Action == Strings.DeleteFamilyActionName() && row.Kind != Strings.FamilyKind())
                    problema = Strings.DeleteNeedsFamilyKind();
                else if (row.Action == Strings.ReplaceMaterialActionName() &&
                         (row.Kind != Strings.MaterialKind() || row.Segment.Trim().Length == 0))
                    problema = Strings.ReplaceMaterialInvalid();
                else if (row.Action == Strings.RecreateSegmentActionName() &&
                         (row.Kind != Strings.SegmentKind() || row.Segment.Trim().Length == 0))
                    problema = Strings.RecreateSegmentInvalid();

                // Rejected items are reported as prefix, one-based index, the item's Reference in
                // brackets and the reason; accepted rows keep their original order.
                if (problema != null)
                    resultado.Errors.Add(Strings.ItemPrefix() + indice.ToString() + Strings.ItemReferenceOpen() +
                                         row.Reference + Strings.ItemReferenceClose() + problema);
                else
                    resultado.ValidRows.Add(row);
            }

            return resultado;
        }

        public static ParseResult LoadRenameList(string caminho)
        {
            // Reads the file as UTF-8 and delegates, so the same exceptions as ParseRenameList can
            // surface, plus file I/O errors.
            return ParseRenameList(File.ReadAllText(caminho, Encoding.UTF8));
        }

        // --------------------------------------------------------- validacao / plano

        public static int GetActionPriority(RenameRow item)
        {
            if (item.Action == Strings.DeleteFamilyActionName())
                return 0;
            if (item.Action == Strings.ReplaceMaterialActionName() || item.Action == Strings.RecreateSegmentActionName())
                return 2;
            if (item.Kind == Strings.FamilyKind())
                return 3;
            if (item.Kind == Strings.TypeKind())
                return 4;
            return 1;
        }

        public static List<RenameRow> SortByPriority(IEnumerable<RenameRow> itens)
        {
            // Filters to rows with IsUnchanged true, then orders by priority and, within equal
            // priority, by LineNumber, so the ordering is deterministic for a given list.
            return itens.Where(r => r.IsUnchanged).OrderBy(GetActionPriority).ThenBy(r => r.LineNumber).ToList();
        }

        /// <summary>
        /// Detects a clash by comparing normalised values, skipping the entry whose key is
        /// chaveIgnorada so a row never collides with its own current name.
        /// </summary>
        private static bool TipoExiste(Dictionary<string, string> tipos, string nomeAlvo, string chaveIgnorada)
        {
            var alvo = NormalizeKey(nomeAlvo);
            foreach (var entrada in tipos)
            {
                if (entrada.Key != chaveIgnorada && NormalizeKey(entrada.Value) == alvo)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns null when the name is usable, otherwise the first problem found: blank, leading
        /// or trailing whitespace, or characters returned by KeepAllowedChars.
        /// </summary>
        private static string ValidarNome(string nome)
        {
            if (string.IsNullOrWhiteSpace(nome))
                return Strings.NameMissing();
            if (nome != nome.Trim())
                return Strings.NameHasOuterSpaces();
            var invalidos = KeepAllowedChars(nome);
            if (invalidos.Length > 0)
                return Strings.NameHasInvalidChars() + invalidos;
            return null;
        }

        public static List<PlannedChange> BuildRenamePlan(ParseResult lista, RenameState estado,
                                                          Func<string, bool> nomeExiste = null)
        {
            // All changes go to this clone, so the caller's state stays as it was and can be
            // planned against again.
            var editando = estado.Clone();
            var plano = new List<PlannedChange>();
            // Rows are considered duplicates when action, kind, family identity and old identity
            // all match; only the first in sorted order is evaluated and later copies get the
            // duplicate message.
            var chaves = new HashSet<string>();
            foreach (var item in SortByPriority(lista.ValidRows))
            {
                // The change is added to the plan before any check, so every sorted row appears in
                // the result, including refused ones.
                var op = new PlannedChange { Row = item };
                plano.Add(op);
                var chave = item.Action + Strings.KeySeparator() + item.Kind + Strings.KeySeparator() +
                            item.FamilyName + Strings.KeySeparator() + item.OldName;
                if (!chaves.Add(chave))
                {
                    op.Message = Strings.DuplicateRow();
                    continue;
                }

                if (item.Action == Strings.DeleteFamilyActionName())
                {
                    if (!editando.FamilyNames.ContainsKey(item.OldName))
                    {
                        op.Message = Strings.FamilyNotFound();
                        continue;
                    }
                    int usos;
                    // A missing usage entry leaves usos at 0, so a family with no recorded count
                    // counts as unused.
                    editando.UsageCounts.TryGetValue(item.OldName, out usos);
                    if (usos > 0)
                        op.Message = Strings.FamilyInUsePrefix() + usos.ToString() + Strings.FamilyInUseSuffix();
                    else if (editando.ProtectedNames.Contains(item.OldName))
                        op.Message = Strings.FamilyProtected();
                    else
                    {
                        // Deletes the family together with its type table, so later type renames
                        // against it fail with the family-not-found message.
                        editando.FamilyNames.Remove(item.OldName);
                        editando.TypeNamesByFamily.Remove(item.OldName);
                        op.Applied = true;
                    }
                }
                else if (item.Action == Strings.ReplaceMaterialActionName())
                {
                    var materiais = editando.GetOrAddScope(Strings.MaterialKind());
                    if (!materiais.ContainsKey(item.OldName))
                    {
                        op.Message = Strings.MaterialNotFound();
                        continue;
                    }
                    // The replacement is looked up by identity when Material holds a valid one;
                    // otherwise Segment is matched as a name, ignoring case and outer spaces,
                    // against the material values.
                    string substituto = IdentidadeOk(item.Material) ? item.Material : null;
                    bool existe = substituto != null
                        ? materiais.ContainsKey(substituto)
                        : materiais.Values.Any(v => NormalizeKey(v) == NormalizeKey(item.Segment));
                    if (!existe)
                        op.Message = Strings.ReplacementNotFoundPrefix() + item.Segment + Strings.NotFoundSuffix();
                    else if (substituto == item.OldName)
                        op.Message = Strings.ReplacementIsSame();
                    else
                    {
                        // Applying a replacement only removes the old material from the materials
                        // table; nothing is added.
                        materiais.Remove(item.OldName);
                        op.Applied = true;
                    }
                }
                else if (item.Action == Strings.RecreateSegmentActionName())
                {
                    var segmentos = editando.GetOrAddScope(Strings.SegmentKind());
                    string atual;
                    if (!segmentos.TryGetValue(item.OldName, out atual))
                    {
                        op.Message = Strings.SegmentNotFound();
                        continue;
                    }
                    var materiaisSegmento = editando.GetOrAddScope(Strings.SegmentMaterialKind());
                    // Same identity-or-name lookup as for materials, but against the
                    // segment-material table.
                    bool materialExiste = IdentidadeOk(item.Material)
                        ? materiaisSegmento.ContainsKey(item.Material)
                        : materiaisSegmento.Values.Any(v => NormalizeKey(v) == NormalizeKey(item.Segment));
                    if (!materialExiste)
                    {
                        op.Message = Strings.SegmentMaterialNotFoundPrefix() + item.Segment + Strings.NotFoundSuffix();
                        continue;
                    }
                    // An empty NewName skips validation and the in-use callback, so such a row can
                    // still recreate the segment under an empty name.
                    string erroNome = item.NewName.Length == 0 ? null : ValidarNome(item.NewName);
                    if (erroNome == null && nomeExiste != null && item.NewName.Length > 0 && nomeExiste(item.NewName))
                        erroNome = Strings.NameAlreadyInUse();

                    if (erroNome != null)
                        op.Message = erroNome;
                    else if (item.NewName.Length > 0 && atual == item.NewName)
                    {
                        op.Applied = true;
                        op.Unchanged = true;
                        op.Message = Strings.AlreadyApplied();
                    }
                    else if (item.NewName.Length > 0 && TipoExiste(segmentos, item.NewName, item.OldName))
                        op.Message = Strings.SegmentNameTaken();
                    else
                    {
                        int usos;
                        editando.SegmentCounts.TryGetValue(item.OldName, out usos);
                        // When the old segment is still used, its entry stays and a new entry
                        // under the prefixed key is added with Reassigned set; when unused, the
                        // old entry is removed first. Both paths store NewName under the prefixed
                        // key and mark the row applied.
                        if (usos > 0)
                        {
                            op.Reassigned = true;
                            op.Message = Strings.SegmentInUsePrefix() + usos.ToString() + Strings.SegmentInUseSuffix();
                            segmentos[Strings.RecreatedSegmentPrefix() + item.OldName] = item.NewName;
                        }
                        else
                        {
                            segmentos.Remove(item.OldName);
                            segmentos[Strings.RecreatedSegmentPrefix() + item.OldName] = item.NewName;
                        }
                        op.Applied = true;
                    }
                }
                else
                {
                    // Name validity is computed up front but only reported after the old entry is
                    // found, so an unknown old identity takes precedence over a bad new name.
                    string erroNome = ValidarNome(item.NewName);
                    if (erroNome == null && nomeExiste != null && nomeExiste(item.NewName))
                        erroNome = Strings.NameAlreadyInUse();

                    Dictionary<string, string> nomes;
                    if (item.Kind == Strings.FamilyKind())
                        nomes = editando.FamilyNames;
                    else if (item.Kind == Strings.TypeKind())
                    {
                        // A type rename needs its family still present in the clone, which can
                        // fail after a delete planned earlier in the list.
                        if (!editando.FamilyNames.ContainsKey(item.FamilyName))
                        {
                            op.Message = Strings.TypeFamilyNotFound();
                            continue;
                        }
                        // Families with no recorded types get an empty type table stored, so the
                        // lookup below reports the type as not found.
                        if (!editando.TypeNamesByFamily.TryGetValue(item.FamilyName, out nomes))
                        {
                            nomes = new Dictionary<string, string>();
                            editando.TypeNamesByFamily[item.FamilyName] = nomes;
                        }
                    }
                    else
                        nomes = editando.GetOrAddScope(item.Kind);

                    string anterior;
                    if (!nomes.TryGetValue(item.OldName, out anterior))
                        op.Message = (item.Kind == Strings.TypeKind() ? Strings.TypeLabel() : Strings.ItemLabel()) + Strings.NotFoundText();
                    else if (erroNome != null)
                        op.Message = erroNome;
                    else if (anterior == item.NewName)
                    {
                        op.Applied = true;
                        op.Unchanged = true;
                        op.Message = Strings.AlreadyApplied();
                    }
                    else if (TipoExiste(nomes, item.NewName, item.OldName))
                        op.Message = Strings.NameTakenPrefix() +
                                     (item.Kind == Strings.FamilyKind() ? Strings.AmongFamilies()
                                      : item.Kind == Strings.TypeKind() ? Strings.WithinFamily()
                                      : Strings.WithinScope());
                    else
                    {
                        // Writing the new name here lets later rows in the same plan see it as
                        // taken or as already applied.
                        nomes[item.OldName] = item.NewName;
                        op.Applied = true;
                    }
                }
            }
            return plano;
        }
    }

    /// <summary>
    /// Describes one named value with optional bounds, default and tolerance; the numeric fields
    /// are nullable, so an unset value is null rather than zero.
    /// </summary>
    internal sealed class ValueRecord
    {
        public string Name;
        public double? MinValue;
        public double? MaxValue;
        public double? DefaultValue;
        public string Unit;
        public string Label;
        public string Notes;
        public double? Tolerance;
        public string Code = Strings.Empty();
    }

    internal sealed class ItemGroup
    {
        /// <summary>
        /// Evaluation context the group was built from; nothing here sets or reads it.
        /// </summary>
        public Charting.EvaluationContext Source;
        public List<string> Items = new List<string>();
        public List<string> Tags = new List<string>();
        public string Title = Strings.DefaultGroupTitle();

        /// <summary>
        /// True only when at least one item has been added; Tags are not considered.
        /// </summary>
        public bool HasItems
        {
            get { return Items.Count > 0; }
        }
    }
}
