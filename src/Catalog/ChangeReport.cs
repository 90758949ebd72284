/*
 * Works out what applying Editor rows to a set of systems would do, without saving anything.
 * BuildChanges makes one ChangeItem per system, matched against TextHelpers.StandardCatalog, and
 * adds sourceless rows for catalog entries that no system covers. After the rows are edited,
 * BuildEntries turns every changed row into a ChangeEntry carrying a status, change details, a
 * conflict text and messages. It then hands the entries to OrderEntries, which puts them in an
 * order that frees each name before another row takes it. HasChange, GetStatus and OccupiedNames
 * share one reading of a row's fields, so every later stage depends on how GetStatus classifies a
 * row.
 */
namespace Catalog;

using System;
using System.Collections.Generic;
using System.Linq;
using Resources;

/// <summary>
/// Determina o efeito de aplicar uma edição do Editor sobre um sistema.
/// </summary>
public static class ChangeReport
{
    public const string KeyPrefix = "EDITOR_SISTEMAS_";
    public const string TitleLabel = "Editor de Sistemas";
    public const string CustomizeLabel = "Personalizar...";
    public const string NoChangeLabel = "sem mudança";
    public const string CreateLabel = "criar";
    public const string EditLabel = "editar";
    public const string ChangeClassLabel = "trocar classificação";
    public const string DeleteLabel = "excluir";
    public const string NameLabel = "nome";
    public const string CodeLabel = "sigla";
    public const string DescriptionLabel = "descrição";
    public const string ColorLabel = "cor";
    public const string ClassLabel = "classificação";

    /// <summary>
    /// Puts the Strings.Beh() prefix before the name and adds Strings.BDa() only when withSuffix is
    /// true; otherwise it adds the Strings.q() default.
    /// </summary>
    public static string DecorateName(string name, bool withSuffix)
    {
        return Strings.Beh() + name + (withSuffix ? Strings.BDa() : Strings.q());
    }

    /// <summary>Texto de uma classificação; nulo → classificação desconhecida.</summary>
    public static string FormatEntry(TextHelpers.CatalogEntry entry)
    {
        // A null entry becomes the Strings.BeI() text, the same text ListNames adds last, so every
        // list of choices has an item that stands for no classification.
        if(entry == null)
         return Strings.BeI();
        return entry.Abbreviation + Strings.alm() + entry.Name;
    }

    /// <summary>
    /// Textos das classificações disponíveis, incluindo a classificação desconhecida.
    /// </summary>
    public static List<string> ListNames()
    {
        // Keeps StandardCatalog order and puts the no-classification text last; FindByName is
        // meant to turn one of these texts back into its entry.
        return TextHelpers.StandardCatalog.Select(FormatEntry).Concat(new string[] { Strings.BeI() }).ToList();
    }

    /// <summary>
    /// Busca a classificação cujo texto formatado é o informado. Nulo se não casar com nenhuma.
    /// </summary>
    public static TextHelpers.CatalogEntry FindByName(string text)
    {
     // The comparison is exact and ordinal, and if several entries format to the same text the
     // first one in catalog order wins.
     return TextHelpers.StandardCatalog.FirstOrDefault(entry => FormatEntry(entry) == text);
    }

    private static string Normalize(string text)
    {
     return RenamePlanner.NormalizeKey(text);
    }

    /// <summary>
    /// Turns a color that TextHelpers.TryParseColor can parse into its three components joined by
    /// Strings.LY(), so two spellings of the same color give the same key; text it can't parse is
    /// only trimmed, and null becomes the Strings.q() default.
    /// </summary>
    private static string ColorKey(string text)
    {
        byte red, green, blue;
        if (!TextHelpers.TryParseColor(text, out red, out green, out blue))
            return (text ?? Strings.q()).Trim();
        return red.ToString() + Strings.LY() + green.ToString() + Strings.LY() + blue.ToString();
    }

    /// <summary>
    /// Classificação correspondente a um sistema: pelo nome, depois pela sigla
    /// ou apelidos, depois pela sigla do sistema. Nulo se nenhuma casa.
    /// </summary>
    public static TextHelpers.CatalogEntry FindMatch(TextHelpers.ModelSystemType system)
    {
        if (system == null)
            return null;

        // Both keys go through RenamePlanner.NormalizeKey, so the checks below don't depend on
        // whatever differences that normalization removes; the code expects a non-null result,
        // because codeKey.Length is read later.
        string nameKey = Normalize(system.Name);
        string codeKey = Normalize(system.Abbreviation);
        TextHelpers.CatalogEntry match = TextHelpers.StandardCatalog.FirstOrDefault(entry => Normalize(entry.Name) == nameKey);
        if (match == null)
        {
         // Second pass, used only when no entry name matches: the system's name is compared with
         // each entry's abbreviation and with each of its Equivalents.
         match = TextHelpers.StandardCatalog.FirstOrDefault(entry => Normalize(entry.Abbreviation) == nameKey || entry.Equivalents.Any(alias => Normalize(alias) == nameKey));
            if (match == null)
            {
                // An empty system abbreviation is not searched, because it would match any catalog
                // entry whose abbreviation also normalizes to empty.
                if (!(codeKey.Length > 0))
                    return null;
                match = TextHelpers.StandardCatalog.FirstOrDefault(entry => Normalize(entry.Abbreviation) == codeKey);
            }
        }

        return match;
    }

    public static bool IsSameEntry(TextHelpers.ModelSystemType system, TextHelpers.CatalogEntry entry)
    {
        // Stricter than FindMatch: the trimmed name must equal the entry name exactly, with no
        // normalization, the classification must be equal, and TextHelpers.MatchesEntry must also
        // agree. Refresh uses this to decide whether a row starts out bound to its target.
        return system != null
            && entry != null
            && (system.Name ?? Strings.q()).Trim() == entry.Name
            && system.Classification == entry.Classification
            && TextHelpers.MatchesEntry(system, entry);
    }

    /// <summary>Seleciona uma classificação conhecida, sincronizando os campos.</summary>
    public static void AssignTarget(ChangeItem item, TextHelpers.CatalogEntry entry)
    {
        // Match is set even when entry is null, which clears the binding but keeps whatever the
        // user typed in the fields.
        item.Match = entry;
        if (entry == null)
            return;

        item.Name = entry.Name;
        item.Code = entry.Abbreviation;
        item.Description = entry.Description;
        item.Color = entry.Color;
        item.Classification = entry.Classification;
    }

    /// <summary>Restaura os campos a partir do estado original do sistema.</summary>
    public static void Refresh(ChangeItem item)
    {
        // A row with no system falls back to its catalog target's values, or keeps its own fields
        // if it has no target, and it is always unlocked.
        if (item.Source == null)
        {
            if (item.Target != null)
                AssignTarget(item, item.Target);

            item.IsLocked = false;
            return;
        }

        // A null source field becomes the Strings.q() default, so HasChange compares the row
        // against the same default.
        item.Name = (item.Source.Name ?? Strings.q());
        item.Code = (item.Source.Abbreviation ?? Strings.q());
        item.Description = (item.Source.Description ?? Strings.q());
        item.Color = (item.Source.Color ?? Strings.q());
        item.Classification = (item.Source.Classification ?? Strings.q());
        // The row stays bound to its catalog target only if the system already matches that entry
        // in every respect; otherwise Match is cleared and DescribeValue won't compare the row
        // against a match.
        item.Match = IsSameEntry(item.Source, item.Target) ? item.Target : null;
        item.IsLocked = false;
    }

    /// <summary>
    /// Monta as linhas do Editor a partir dos sistemas disponíveis, em ordem
    /// alfabética pelo nome original. Classificações conhecidas sem sistema
    /// próprio aparecem como linhas sem sistema.
    /// </summary>
    public static List<ChangeItem> BuildChanges(
        IEnumerable<TextHelpers.ModelSystemType> systems,
        IDictionary<long, int> priorities = null)
    {
        // A null list of systems is treated as empty; the list is copied once because it is read
        // again in the second loop.
        List<TextHelpers.ModelSystemType> sources = (systems ?? new TextHelpers.ModelSystemType[0]).ToList();
        List<ChangeItem> items = new List<ChangeItem>();

        // Rows are sorted by the system's original name, ignoring case under the current culture;
        // systems with equal names keep their input order.
        foreach (TextHelpers.ModelSystemType source in sources.OrderBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            ChangeItem item = new ChangeItem
            {
                Source = source,
                Target = FindMatch(source)
            };
            Refresh(item);
            int priority;
            // A priority given for the system's Id overrides the system's own UseCount.
            // DescribeValue and the messages in BuildEntries show this number.
            item.Priority = priorities != null
                && priorities.TryGetValue(source.Id, out priority)
                ? priority
                : source.UseCount;
            items.Add(item);
        }
        foreach (TextHelpers.CatalogEntry entry in TextHelpers.StandardCatalog)
        {
         // A catalog entry gets no row of its own if a system row already targets that same entry
         // object, or if any system's name normalizes to the entry's name.
         if (items.Any(i => i.Target == entry)
                || sources.Any(s => Normalize(s.Name) == Normalize(entry.Name))
            )
            {
                continue;
            }

      // IsCreated is false, so GetStatus gives this row the same status as an unchanged row and
      // BuildEntries skips it until the row is marked for creation.
      ChangeItem row = new ChangeItem
      {
       Target = entry,
       IsCreated = false,
      };
      AssignTarget(row, entry);
      items.Add(row);
        }

        return items;
    }

    /// <summary>Nova linha a criar.</summary>
    public static ChangeItem CreateNew()
    {
        // A blank row that counts as a creation from the start, with no source, no target and the
        // Strings.aSu() classification.
        return new ChangeItem
        {
         IsCreated = true,
         Classification = Strings.aSu()
        };
    }

    /// <summary>Indica se o campo exibido difere do estado original do sistema.</summary>
    public static bool HasChange(ChangeItem item, string field)
    {
     // field is compared against the Strings selectors for name, code, description, color and
     // classification; any other value reports no change.
     TextHelpers.ModelSystemType source = item.Source;
        if(field == Strings.akK())
        {
            // With no source, a name counts as a change once its trimmed form is non-empty. With a
            // source, the trimmed name is compared with the source name as stored, so a stored
            // name with spaces around it always reads as changed.
            return source == null
                ? (item.Name ?? Strings.q()).Trim().Length > 0
                : (item.Name ?? Strings.q()).Trim() != (source.Name ?? Strings.q());
        }
        else if(field == Strings.Bei())
        {
        return (
       (item.Code ?? Strings.q()).Trim()
       !=
       (source == null ? Strings.q() : (source.Abbreviation ?? Strings.q()))
      );
        }
        else if(field == Strings.BeJ())
        {
        return (
         (item.Description ?? Strings.q()).Trim()
         !=
         (source == null ? Strings.q() : (source.Description ?? Strings.q()))
        );
        }
        else if(field == Strings.Bej())
        {
            // Both colors go through ColorKey, so equal colors written in different formats don't
            // count as a change.
            return ColorKey(item.Color) != (source == null ? Strings.q() : ColorKey(source.Color));
        }
        else if(field == Strings.BeK())
        {
         // Unlike the other fields, classification isn't trimmed; with no source, any non-empty
         // value counts as a change.
         return source == null ? (item.Classification ?? Strings.q()).Length > 0 : item.Classification != (source.Classification ?? Strings.q());
        }

        return false;
    }

    private static string Quote(string text)
    {
        // Null or empty text becomes Strings.BAx(); any other text is wrapped in Strings.RB() on
        // both sides.
        return string.IsNullOrEmpty(text) ? Strings.BAx() : Strings.RB() + text + Strings.RB();
    }

    /// <summary>Campos alterados de uma linha, prontos para exibição.</summary>
    public static List<string> DescribeChanges(ChangeItem item)
    {
        List<string> changes = new List<string>();
        TextHelpers.ModelSystemType source = item.Source;
        // Changes are listed in a fixed order: name, classification, code, description, color.
        if (HasChange(item, Strings.akK()))
        {
         changes.Add(
             Strings.Bek()
                 + Quote(source != null ? source.Name : null)
                 + Strings.sM()
                 + Quote((item.Name ?? Strings.q()).Trim())
         );
        }

        if (HasChange(item, Strings.BeK()))
        {
         // With no source, Strings.Bel() is shown as the old classification instead of a label.
         changes.Add(Strings.BeL() + (source == null ? Strings.Bel() : TextHelpers.GetClassificationLabel(source.Classification)) + Strings.sM() + TextHelpers.GetClassificationLabel(item.Classification));
        }

        if (HasChange(item, Strings.Bei()))
        {
         changes.Add(
             Strings.BeM()
                 + Quote(source != null ? source.Abbreviation : null)
                 + Strings.sM()
                 + Quote((item.Code ?? Strings.q()).Trim())
         );
        }

        if (HasChange(item, Strings.BeJ()))
        {
            // A system whose description is null shows Strings.BeN() as the old value, which keeps
            // it apart from an empty description, which is quoted.
            changes.Add(
                Strings.Bem()
                    + (source != null && source.Description == null ? Strings.BeN() : Quote((source != null ? source.Description : null)))
                    + Strings.sM()
                    + Quote((item.Description ?? Strings.q()).Trim())
            );
        }

        if (HasChange(item, Strings.Bej()))
        {
         changes.Add(
             Strings.Ben()
                 + Quote(source == null ? Strings.q() : ColorKey(source.Color))
                 + Strings.sM()
                 + Quote(ColorKey(item.Color))
         );
        }

        return changes;
    }

    public static string GetStatus(ChangeItem item)
    {
        // Precedence: rows with no source depend only on IsCreated. Locked rows come next, then a
        // classification that differs from the source, then any other field change, and unchanged
        // rows last get the same status as uncreated rows. A row whose classification and name
        // both change counts as a classification change.
        return (
            item.IsAdded()
                ? (item.IsCreated ? Strings.BDj() : Strings.BeO())
                : (item.IsLocked ? Strings.Beo() : (
                        item.Classification != (item.Source.Classification ?? Strings.q())
                            ? Strings.BeP()
                            : (
                                DescribeChanges(item).Count > 0
                                    ? Strings.Bep()
                                    : Strings.BeO()
                            )
                    ))
        );
    }

    public static string GetOldText(ChangeItem item)
    {
        // Rows with no source have no old value, so this returns the Strings.q() default.
        return (
            !item.IsAdded()
                ? TextHelpers.ResolveSystemCode(
                    item.Source.Name,
                    item.Source.Classification
                )
                : Strings.q()
        );
    }

    public static string GetNewText(ChangeItem item)
    {
        // A locked row shows the fixed Strings.BeQ() text instead of a computed code; GetStatus is
        // called again here rather than reading IsLocked.
        return (
            GetStatus(item) == Strings.Beo()
                ? Strings.BeQ()
                : TextHelpers.ResolveSystemCode(
                    (item.Name ?? Strings.q()).Trim(),
                    item.Classification
                )
        );
    }

    public static string GetChangeText(ChangeItem item)
    {
        string oldText = GetOldText(item);
        string newText = GetNewText(item);
        // Shows old and new joined by Strings.cG() only for an existing system whose code changes;
        // otherwise only the new text.
        return (item.IsAdded() || oldText == newText) ? newText : oldText + Strings.cG() + newText;
    }

    /// <summary>Nomes normalizados que uma linha ocupa depois de aplicada.</summary>
    private static IEnumerable<string> OccupiedNames(ChangeItem item, string status, bool reverse, bool blocked)
    {
        // A row with no source holds a name only when it is to be created and isn't blocked.
        if (item.IsAdded())
        {
            if (status == Strings.BDj() && !blocked)
                yield return Normalize(item.Name);
            yield break;
        }

        // A blocked or unchanged system keeps its current name, and a locked row holds none, so
        // its name is free for others.
        if (blocked || status == Strings.BeO())
        {
            yield return Normalize(item.Source.Name);
            yield break;
        }

        if (status == Strings.Beo())
            yield break;

        // In forward mode a classification change holds the old name as well as the new one, so
        // another row can't take that old name.
        if (status == Strings.BeP() && !reverse)
            yield return Normalize(item.Source.Name);

        yield return Normalize(item.Name);
    }

    /// <summary>
    /// Garante unicidade do nome acrescentando um contador quando necessário.
    /// A comparação usa a mesma normalização de nome usada pelo sistema.
    /// </summary>
    public static string MakeUnique(string name, IEnumerable<string> existing)
    {
     // A null list counts as no names taken. Names are normalized the same way as everywhere else,
     // so only normalized forms have to differ.
     HashSet<string> taken = new HashSet<string>(
         (existing ?? new string[0]).Select(Normalize)
     );
     // Strings.Beq() is always added, even when the name is free. Example: if both base and base +
     // Strings.es() + 2 are taken, the loop returns base + Strings.es() + 3.
     string baseName = (name ?? Strings.q()).Trim() + Strings.Beq();
     string candidate = baseName;
     int counter = 2;
        while (taken.Contains(Normalize(candidate)))
            candidate = baseName + Strings.es() + counter++;

        return candidate;
    }

    /// <summary>
    /// Monta linhas com diagnóstico para aplicar sem persistir nada.
    /// </summary>
    public static List<ChangeEntry> BuildEntries(IEnumerable<ChangeItem> rows, bool reverse)
    {
        List<ChangeItem> items = (rows ?? new ChangeItem[0]).ToList();
        List<ChangeEntry> entries = new List<ChangeEntry>();
        foreach (ChangeItem item in items)
        {
            string status = GetStatus(item);
            // Unchanged rows produce no entry, but the later passes still look at them through
            // items.
            if (status == Strings.BeO())
                continue;
            ChangeEntry entry = new ChangeEntry
            {
                Change = item,
                Status = status,
                Details = (
                    status == Strings.Beo()
                        ? new List<string> { Strings.BeR() }
                        : DescribeChanges(item)
                ),
                OldValue = GetOldText(item),
                NewValue = GetNewText(item),
                Conflict = DescribeValue(item, status),
                IsReverse = reverse,
            };
            entries.Add(entry);
        }

        List<string> existingNames = new List<string>();
        foreach (ChangeItem item in items)
        {
            if (item.Source != null)
                existingNames.Add(item.Source.Name);
        }
        // Entries are checked in list order, and a conflict set here makes that row count as
        // blocked for entries checked after it, so its source name stays held for them.
        foreach (ChangeEntry entry in entries)
        {
            if (entry.Conflict != null || entry.Status == Strings.Beo())
                continue;

            string nameKey = Normalize(entry.Change.Name);
            foreach (ChangeItem other in items)
            {
                if (other == entry.Change)
                    continue;
                ChangeEntry otherEntry = entries.FirstOrDefault(e => e.Change == other);
                string otherStatus = (
                    otherEntry == null
                        ? GetStatus(other)
                        : otherEntry.Status
                );
                bool otherBlocked = otherEntry != null && otherEntry.Conflict != null;

                // Only the first other row that would hold this entry's normalized new name is
                // reported.
                if (!OccupiedNames(other, otherStatus, reverse, otherBlocked).Contains(nameKey))
                    continue;

                // Unchanged rows have no entry, and blocked rows keep their name, so both make the
                // name unavailable; the other message names two entries that both want the name.
                if (otherEntry == null || otherBlocked)
                {
                    entry.Conflict = (
                        Strings.Ber()
                            + (
                                other.Source == null ? other.Name : other.Source.Name
                            )
                            + Strings.BeS()
                    );
                }
                else
                {
                    entry.Conflict = (
                        Strings.Bes()
                            + entry.Change.Name.Trim()
                            + Strings.aMP()
                            + entry.DisplayName()
                            + Strings.EB()
                            + otherEntry.DisplayName()
                            + Strings.dt()
                    );
                }

                break;
            }

            if (
                entry.Conflict == null
                && entry.Status == Strings.BeP()
            )
            {
                // The list includes this row's own name, so a classification change always gets a
                // name that differs from every current and planned name.
                List<string> names = new List<string>(existingNames);
                names.AddRange(items.Select(i => i.Name));
                entry.UniqueName = MakeUnique(
                    entry.Change.Name,
                    names
                );
                // Only in forward mode, and only when the name was kept, is the new name
                // announced, because OccupiedNames then has the old system keep that name.
                if (
                    !reverse
                    && Normalize(entry.Change.Name) == Normalize(entry.Change.Source.Name)
                )
                {
                    entry.Messages.Add(
                        Strings.BeT()
                            + entry.UniqueName
                            + Strings.RB()
                    );
                }
            }
        }

        foreach (ChangeEntry entry in entries)
        {
            // Locked entries only get a message when their old code equals one of three Strings
            // values; the checks further down don't apply to them.
            if (entry.Status == Strings.Beo())
            {
                if (
                    entry.OldValue == Strings.Ij() ||
                    entry.OldValue == Strings.akw() 
                    ||
                    entry.OldValue == Strings.akx()
                )
                {
                    entry.Messages.Add(
                        Strings.Bet()
                        + entry.OldValue
                    );
                }

                continue;
            }

            ChangeItem item = entry.Change;
            // Reports a rename for existing systems whose computed code changes, showing old name
            // and code beside new name and code.
            if (!item.IsAdded() && entry.OldValue != entry.NewValue)
            {
                entry.Messages.Add(
                    Strings.BDZ()
                        + item.Source.Name
                        + Strings.BDz()
                        + entry.OldValue
                        + Strings.BdA()
                        + item.Name.Trim()
                        + Strings.BDz()
                        + entry.NewValue
                );
            }

            if (item.Match == null)
            {
                // For rows not bound to a catalog entry: a code equal to a catalog abbreviation
                // but with a different classification gets a warning; an empty code is never
                // compared.
                TextHelpers.CatalogEntry known = TextHelpers.StandardCatalog.FirstOrDefault(k => Normalize(k.Abbreviation) == Normalize(item.Code) && Normalize(item.Code).Length > 0);
                if (known != null && known.Classification != item.Classification)
                {
                    entry.Messages.Add(
                        Strings.BeU()
                            + item.Code.Trim()
                            + Strings.Beu()
                            + known.Abbreviation
                            + Strings.eF()
                            + TextHelpers.GetClassificationLabel(known.Classification)
                            + Strings.BeV()
                            + TextHelpers.GetClassificationLabel(item.Classification)
                    );
                }

                TextHelpers.CatalogEntry candidate = new TextHelpers.CatalogEntry
                {
                    Name = item.Name,
                    Abbreviation = item.Code,
                    Classification = item.Classification
                };
                foreach (
                    string message in TextHelpers.GetEntryWarnings(
                        candidate, TextHelpers.StandardCatalog
                    )
                )
                {
                    // Duplicate warnings from TextHelpers.GetEntryWarnings are dropped, so each
                    // text is shown once per entry.
                    if (!entry.Messages.Contains(message))
                    {
                        entry.Messages.Add(message);
                    }
                }
            }

            string codeKey = Normalize(item.Code);
            // A code is reported as repeated if another row uses it and is not locked and either
            // has a system or is to be created; GetStatus is called again for every row compared.
            if (
                codeKey.Length > 0
                && items.Any(other => other != item
                    && GetStatus(other) != Strings.Beo()
                    && (other.Source != null || other.IsCreated)
                    && Normalize(other.Code) == codeKey)
            )
            {
                entry.Messages.Add(
                    Strings.BDi()
                        + item.Code.Trim()
                        + Strings.Bev()
                );
            }

            if (!item.IsAdded() && item.Source.Description == null && HasChange(item, Strings.BeJ()))
            {
                entry.Messages.Add(Strings.BeW());
            }

            if (entry.Status == Strings.BeP())
            {
                entry.Messages.Add(
                    Strings.Bew()
                    + item.Priority.ToString()
                    + Strings.BeX()
                );
            }
        }

        // Conflicted entries stay in the result, but OrderEntries moves them to the end.
        return OrderEntries(entries);
    }

    public static string DescribeValue(ChangeItem item, string status)
    {
        // A locked row is blocked only when it has a positive priority, and the priority is shown
        // in the reason.
        if (status == Strings.Beo())
        {
            return item.Priority <= 0 ? null : (Strings.Bex() + item.Priority.ToString() + Strings.BeY());
        }

        string name = (item.Name ?? Strings.q()).Trim();
        // Checks run in a fixed order and the first failure is returned: empty name, name
        // characters, code characters, unknown classification, mismatch with the bound catalog
        // entry, then TextHelpers.GetCreateBlockReason.
        if (name.Length == 0)
            return Strings.Bdc();

        // A non-empty result from RenamePlanner.KeepAllowedChars blocks the row and is shown in
        // the reason; the code is checked the same way below.
        string disallowed = RenamePlanner.KeepAllowedChars(name);
        if (disallowed.Length > 0)
            return Strings.BdD() + disallowed;

        if (RenamePlanner.KeepAllowedChars(item.Code).Length > 0)
            return Strings.Bdd() + RenamePlanner.KeepAllowedChars(item.Code);

        // Only creations and classification changes have to name a classification that
        // TextHelpers.FindClassification knows; when ClassificationHints has a hint for it, the
        // hint goes into the message.
        if (
            (status == Strings.BDj() || status == Strings.BeP())
            && TextHelpers.FindClassification(item.Classification) == null
        )
        {
            return (
                Strings.BdE()
                + (
                    TextHelpers.ClassificationHints.ContainsKey(item.Classification ?? Strings.q())
                    ? Strings.eF() + TextHelpers.ClassificationHints[item.Classification] + Strings.Lt()
                    : Strings.F()
                )
            );
        }
                // A row bound to a catalog entry must keep that entry's exact name, trimmed code
                // and classification; editing any of them blocks the row until it is unbound.
                if(
                    item.Match
                    is {} match
                    && (
                        name != match.Name
                        || (
                            (item.Code ?? Strings.q()).Trim() != match.Abbreviation
                            || item.Classification != match.Classification
                        )
                   )
                )
        {
            return Strings.Bey() + match.Abbreviation + Strings.BeZ();
        }

        // Whatever GetCreateBlockReason returns becomes the conflict; BuildEntries treats null as
        // no conflict.
        return TextHelpers.GetCreateBlockReason(
            item.Code,
            name,
            item.Classification
        );
    }

    /// <summary>
    /// Ordena as linhas para que o nome de um sistema seja liberado antes de ser
    /// ocupado por outro; linhas presas em ciclo ficam marcadas como conflito.
    /// Linhas sem bloqueio mantêm a ordem original.
    /// </summary>
 private static List<ChangeEntry> OrderEntries(List<ChangeEntry> entries) {
  List<ChangeEntry> open = entries.Where(e => e.Conflict == null).ToList();
  // Locked entries go first because they hold no name afterwards, so their names are free for
  // every entry after them.
  List<ChangeEntry> ordered = open.Where(e => e.Status == Strings.Beo()).ToList();
  List<ChangeEntry> pending = open.Where(e => e.Status != Strings.Beo()).ToList();
  var renamed = new Dictionary<string, ChangeEntry>();
  // Maps each edited or reclassified system's normalized current name to its entry, that is, names
  // still waiting to be given up.
  foreach (ChangeEntry entry in pending)
   if (entry.Change.Source != null && (entry.Status == Strings.Bep() || entry.Status == Strings.BeP()))
    renamed[Normalize(entry.Change.Source.Name)] = entry;
  while (pending.Count > 0) {
   ChangeEntry next = null;
   foreach (ChangeEntry entry in pending) {
    ChangeEntry holder;
    string key = Normalize(entry.Change.Name);
    // An entry is ready when no other pending rename still holds its target name. Example: X
    // renames Alpha to Beta and Y renames Beta to Gamma; X waits, Y goes first, Beta is released,
    // then X follows.
    if (!renamed.TryGetValue(key, out holder) || holder == entry) {
     next = entry;
     break;
    }
   }
   // No entry is ready, so the rest wait on each other in a cycle, such as A to B and B to A; all
   // of them get a conflict and none is ordered.
   if (next == null) {
    foreach (ChangeEntry entry in pending)
     entry.Conflict = (Strings.Bez() + entry.Change.Source?.Name + Strings.BFA() + entry.Change.Name.Trim() + Strings.BFa());
    break;
   }
   pending.Remove(next);
   ordered.Add(next);
   ChangeEntry current;
   // The name is released only if this entry still holds it; another entry may have replaced it in
   // the map for the same source name.
   if (next.Change.Source != null && renamed.TryGetValue(Normalize(next.Change.Source.Name), out current) && current == next)
    renamed.Remove(Normalize(next.Change.Source.Name));
  }
  // Entries blocked earlier and those caught in a cycle here are added after all ordered entries,
  // keeping their original order.
  ordered.AddRange(entries.Where(e => e.Conflict != null));
  return ordered;
 }

 /// <summary>
 /// One Editor row: Source is the existing system or null for a row to create, Target the catalog
 /// entry found for it, and Match the entry the row is currently bound to.
 /// </summary>
 public sealed class ChangeItem
 {
  public TextHelpers.ModelSystemType Source;
  public TextHelpers.CatalogEntry Target;
  public TextHelpers.CatalogEntry Match;
  public bool IsCreated;
  /// <summary>
  /// Locking overrides every field edit in GetStatus and removes the row's names from
  /// OccupiedNames.
  /// </summary>
  public bool IsLocked;
  public int Priority;
  public bool IsAdded() => this.Source == null;
  public bool HasMatch() => this.Match != null;

  /// <summary>
  /// The editable fields start at the Strings.q() default; HasChange and DescribeChanges compare
  /// them with the source.
  /// </summary>
  public string Name = Strings.q();
  public string Code = Strings.q();
  public string Description = Strings.q();
  public string Color = Strings.q();
  public string Classification = Strings.q();
 }

    /// <summary>Linha do Editor com seu plano — saída de BuildEntries.</summary>
    public sealed class ChangeEntry
    {
     public ChangeItem Change;
     public string Status;
     public List<string> Messages = new List<string>();
     public List<string> Details = new List<string>();
     /// <summary>
     /// A non-null Conflict blocks the entry; OrderEntries puts such entries last and skips them
     /// when ordering.
     /// </summary>
     public string Conflict;
     public bool IsReverse;
     public string OldValue = Strings.q();
     public string NewValue = Strings.q();
     /// <summary>
     /// Filled only for classification changes that have no conflict, using MakeUnique.
     /// </summary>
     public string UniqueName = Strings.q();
     /// <summary>
     /// A row with no system is shown by its trimmed new name; a row with a system is shown by the
     /// system's current name.
     /// </summary>
     public string DisplayName() => this.Change.Source == null ? (this.Change.Name ?? Strings.q()).Trim() : this.Change.Source.Name;
    }
}
