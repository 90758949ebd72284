/*
 * Reads a published JSON catalog of pipe families into ProductRecord lists, refusing records whose
 * code or revision break the naming rules or whose code repeats, and enriches single records from
 * per-family guide JSON. The records are then grouped into known-segment sections and turned into
 * panel text. Code and revision also name the cache files, which are matched by SHA-256 to decide
 * between reuse and download, and a cache folder can be scanned to keep the highest revision per
 * code. Planning works on an ExistingSnapshot: PlanAll clones it, then for each product calls
 * PlanProduct and ApplyPlan in turn, so later products see what earlier ones would create. The
 * file ends with mapping of status codes and failure reasons to user messages.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Catalog
{
    // Leitura e validação do catálogo publicado de famílias de tubos, cache local
    // conferido por SHA-256 e planejamento da aplicação das definições no projeto.
    public static class CatalogCache
    {
        // ----------------------------------------------------------------
        // Modelo de dados
        // ----------------------------------------------------------------
        public sealed class ComponentRef
        {
            /// <summary>
            /// Filled by FillProduct from each component object, where components with an empty
            /// Code are dropped; Label feeds Standards and group names, and a non-empty Value picks
            /// the group's known family in GroupByGroup.
            /// </summary>
            public string Label = "";
            public string Code = "";
            public string Value = "";
        }

        /// <summary>
        /// One dimension range from a guide; FormatDiameter only considers ranges with MaxSize
        /// above zero, and PlanProduct plans one entry per distinct normalized Label.
        /// </summary>
        public sealed class SizeRange
        {
            public double MinSize;         // 0 = não informado → usa o máximo
            public double MaxSize;
            /// <summary>
            /// Read as a long and cast to int, so an absent or non-integer value ends up as 0.
            /// </summary>
            public int Decimals;
            public string Label = "";
            public string Unit = "";
            public string Symbol = "";
        }

        /// <summary>
        /// In planning, attributes only matter through GetApplicationNames, which falls back to
        /// their Unit values when no named application exists.
        /// </summary>
        public sealed class AttributeRecord
        {
            public int Rank;
            public string Name = "";
            public string Unit = "";
            public string Symbol = "";
        }

        /// <summary>
        /// FillProduct keeps only records with a non-empty Name; that Name is what PlanProduct
        /// turns into application entries.
        /// </summary>
        public sealed class ApplicationRecord
        {
            public string Name = "";
            public List<string> Values = new List<string>();
        }

        /// <summary>
        /// Built from the catalog manifest by LoadCatalog and then enriched by FillProduct, which
        /// overrides most fields only when the guide supplies them.
        /// </summary>
        public sealed class ProductRecord
        {
            public string Code = "";
            public string DisplayName = "";
            public string Revision = "";
            public string Category = "";
            /// <summary>
            /// Zero means unknown, and FormatSize then returns its placeholder text instead of a
            /// size.
            /// </summary>
            public long FileSize;          // bytes
            public string Label = "";
            /// <summary>
            /// Each entry is mapped through MatchFamily; a product whose list is empty lands in the
            /// Others section of GroupByFamily.
            /// </summary>
            public List<string> Families = new List<string>();  // pertencimento múltiplo
            public List<string> Standards = new List<string>();
            /// <summary>
            /// FillProduct stores the raw guide JSON text here, not a file location.
            /// </summary>
            public string SourcePath = "";
            public string Title = "";
            public string Note = "";
            public string Brand = "";
            /// <summary>
            /// Set only as the last step of FillProduct, after every check in it has passed.
            /// </summary>
            public bool IsLoaded;
            /// <summary>
            /// Set only by ParseProduct, after the code and revision checks and the guide fill have
            /// all succeeded.
            /// </summary>
            public bool IsValidated;
            public List<ComponentRef> Components = new List<ComponentRef>();
            public List<SizeRange> Dimensions = new List<SizeRange>();
            public List<AttributeRecord> Attributes = new List<AttributeRecord>();
            public List<ApplicationRecord> Applications = new List<ApplicationRecord>();
            public List<string> Keywords = new List<string>();

            /// <summary>Nome da escolha: Title quando informado, senão DisplayName.</summary>
            public string ResolvedName() => Title.Length > 0 ? Title : DisplayName;

            /// <summary>Nome do arquivo .rfa no cache.</summary>
            public string CacheKey() => BuildCacheFileName(Code, Revision);

            /// <summary>Nome do arquivo do guia no cache.</summary>
            public string ManifestFileName() => BuildManifestFileName(Code, Revision);

            /// <summary>Parâmetros na ordem de declaração, sem repetição.</summary>
            public List<string> GetApplicationNames()
            {
                // Example: applications named A, B, A give [A, B]; with no named application and
                // attribute units mm, mm, bar the result is [mm, bar].
                var names = new List<string>();
                foreach (var application in Applications)
                    if (application.Name.Length > 0 && !names.Contains(application.Name)) names.Add(application.Name);
                // The attribute fallback runs only when no application contributed a name, so the
                // two sources are never mixed.
                if (names.Count == 0)
                    foreach (var attribute in Attributes)
                        if (attribute.Unit.Length > 0 && !names.Contains(attribute.Unit)) names.Add(attribute.Unit);
                return names;
            }
        }

        /// <summary>
        /// Returned both by LoadCatalog for a published manifest and by ScanCatalogFolder for the
        /// local cache; Products holds only accepted records, while refused ones are described in
        /// Errors.
        /// </summary>
        public sealed class CatalogResult  // manifesto publicado
        {
            /// <summary>
            /// Set to true only by ScanCatalogFolder.
            /// </summary>
            public bool IsFallback;
            public List<string> Families = new List<string>();       // ordem explícita das seções
            public List<ProductRecord> Products = new List<ProductRecord>();
            public string Catalog = "";
            public string Id = "";
            public string Message = "";
            public List<string> Errors = new List<string>();   // recusas (validação estrutural)
        }

        // ----------------------------------------------------------------
        // Constantes / caminhos
        // ----------------------------------------------------------------
        public const string ImportPrefix = "IMPORTAR_TUBOS_";
        /// <summary>
        /// Order matters: ToKnownFamily and GroupByGroup refer to entries by index 0 to 3, and both
        /// grouping methods emit sections in this order followed by OtherLabel.
        /// </summary>
        public static readonly string[] KnownFamilies =
        {
            Resources.Strings.BFn(), Resources.Strings.BFY(), Resources.Strings.BFW(), Resources.Strings.BFs(),
        };
        /// <summary>
        /// Used as a dictionary key next to the KnownFamilies entries in GroupByFamily, so it has
        /// to differ from each of them.
        /// </summary>
        public const string OtherLabel = "Outros";

        public const string PipeTypeLabel = "tipo de tubo";
        public const string SegmentLabel = "segmento";
        public const string FamilyLabel = "família";
        public const string SystemLabel = "sistema";
        public const string NetworkLabel = "rede";
        public const string TimeLabel = "tempo";
        public const string ShaLabel = "sha";
        public const string JsonLabel = "json";
        public const string LoginLabel = "login";

        public const string CacheLabel = "cache";

        /// <summary>
        /// Joins a resource prefix, the name, and one of two resource suffixes chosen by flag.
        /// </summary>
        public static string ComposeKey(string name, bool flag) =>
            Resources.Strings.Bgn() + name + (flag ? Resources.Strings.BDa() : Resources.Strings.q());

        // ----------------------------------------------------------------
        // Nomes de arquivo
        // ----------------------------------------------------------------
        private static readonly Regex CodePattern = new Regex(Resources.Strings.Bhc());
        private static readonly Regex VersionPattern = new Regex(Resources.Strings.BhD());
        /// <summary>
        /// Null returns false before the pattern runs; LoadCatalog, ParseProduct and ParseFileName
        /// all rely on this check.
        /// </summary>
        public static bool IsValidCode(string text) => text != null && CodePattern.IsMatch(text);
        /// <summary>
        /// Besides the pattern, the text must contain something other than dots, so a revision such
        /// as "." or "" is refused; ParseProduct relies on this to reject a guide with no revision.
        /// </summary>
        public static bool IsValidName(string text) => text != null && VersionPattern.IsMatch(text) && text.Trim('.').Length > 0;  // Windows rejeita arquivo terminando em .
        /// <summary>
        /// Checks SHA-256 hex text for DecideCache and AreSameCode; null is rejected before the
        /// pattern runs.
        /// </summary>
        public static bool IsValidSlug(string text) => text != null && ShaPattern.IsMatch(text);

        /// <summary>
        /// GroupByGroup forces any group whose name matches one of these, ignoring case, into
        /// KnownFamilies[2], overriding every earlier family assignment.
        /// </summary>
        public static readonly string[] ExcludedNames =
            { Resources.Strings.BEJ(), Resources.Strings.BEL(), Resources.Strings.BEm(), Resources.Strings.BEo(), Resources.Strings.BEq() };
        private static readonly Regex ShaPattern = new Regex(Resources.Strings.Bhd());          // sha-256 hex

        // ----------------------------------------------------------------
        // Validação estrutural
        // ----------------------------------------------------------------
        private static readonly System.Globalization.CultureInfo DisplayCulture = new System.Globalization.CultureInfo(Resources.Strings.CQ());

        /// <summary>
        /// A fresh serializer is created for every parse, with the maximum JSON length set to
        /// 0x02000000 (33,554,432); nothing is shared between calls.
        /// </summary>
        private static global::Hydraulics.JsonSerializer CreateSerializer()
        {
            var serializer = new global::Hydraulics.JsonSerializer();
            serializer.SetMaxJsonLength(0x02000000);
            return serializer;
        }

        /// <summary>
        /// A missing dictionary, a missing key and a null value all return Resources.Strings.q();
        /// any other value is converted with the invariant culture and trimmed, so a number such as
        /// 3.5 comes back as "3.5" on any machine.
        /// </summary>
        private static string GetText(System.Collections.Generic.IDictionary<string, object> fields, string key)
        {
            object value; if (fields == null || !fields.TryGetValue(key, out value) || value == null) return Resources.Strings.q();
            return System.Convert.ToString(value, CultureInfo.InvariantCulture).Trim();
        }
        private static long GetLong(System.Collections.Generic.IDictionary<string, object> fields, string key)
        {
            // Example: "42" and " 42 " both give 42, while "4.2", "1e3" or "abc" give 0, because
            // only NumberStyles.Integer is allowed.
            long value; return long.TryParse(GetText(fields, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0; // inteiro vazio = ausente
        }
        private static double GetDouble(System.Collections.Generic.IDictionary<string, object> fields, string key)
        {
            // Example: "12.5" gives 12.5 on any machine, while "12,5" fails under the invariant
            // culture without thousands separators and gives 0.
            double value; return double.TryParse(GetText(fields, key), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : 0; // ponto decimal explícito
        }
        /// <summary>
        /// Non-object values (arrays, scalars, null) become null, and callers skip such items.
        /// </summary>
        private static System.Collections.Generic.IDictionary<string, object> AsDictionary(object value) =>
            value as System.Collections.Generic.IDictionary<string, object>;
        private static System.Collections.Generic.List<object> GetList(System.Collections.Generic.IDictionary<string, object> fields, string key)
        {
            object value; var items = new System.Collections.Generic.List<object>();
            if (fields == null || !fields.TryGetValue(key, out value) || value == null || value is string) return items; // presente vazio = zero itens
            // A string is itself IEnumerable of chars, which is why it is excluded just above; any
            // other non-enumerable value also yields an empty list.
            var sequence = value as System.Collections.IEnumerable; if (sequence == null) return items;
            foreach (var item in sequence) items.Add(item);
            return items;
        }
        /// <summary>
        /// Example: [" PVC ", "", 3] becomes ["PVC", "3"]: items are converted invariantly,
        /// trimmed, and blank entries dropped.
        /// </summary>
        private static System.Collections.Generic.List<string> GetStringList(System.Collections.Generic.IDictionary<string, object> fields, string key) =>
            GetList(fields, key).Select(item => item == null ? Resources.Strings.q() : Convert.ToString(item, CultureInfo.InvariantCulture).Trim()).Where(item => item.Length > 0).ToList();

        /// <summary>
        /// Any exception from the deserializer is rethrown as a FormatException carrying the
        /// original message after a resource prefix, and a root that is not a JSON object also
        /// throws; null input is parsed as Resources.Strings.q().
        /// </summary>
        private static System.Collections.Generic.IDictionary<string, object> ParseRoot(string json)
        {
            object parsed;
            try { parsed = CreateSerializer().Deserialize(json ?? Resources.Strings.q()); } catch (Exception ex) { throw new FormatException(Resources.Strings.BgO() + ex.Message); }
            var root = AsDictionary(parsed); if (root == null) throw new FormatException(Resources.Strings.Bgo());
            return root;
        }

        /// <summary>Valida o catálogo completo (todo código tem de ser único no manifesto). Registros ruins são recusados.</summary>
        public static CatalogResult LoadCatalog(string json)
        {
            var root = ParseRoot(json);
            var result = new CatalogResult();
            // A missing or non-object header becomes null, and GetText then returns its default
            // for both header fields instead of throwing.
            var header = AsDictionary(root.ContainsKey(Resources.Strings.BgP()) ? root[Resources.Strings.BgP()] : null);
            result.Catalog = GetText(header, Resources.Strings.afS()); result.Id = GetText(header, Resources.Strings.Bgp()); result.Families = GetStringList(root, Resources.Strings.BgQ());
            // Families read as an empty list (missing key, string value or only blank entries) are
            // replaced by KnownFamilies.
            if (result.Families.Count == 0) result.Families = KnownFamilies.ToList(); // catálogos sem ordem explícita
            // The products key must be present; an absent key fails the whole catalog, while a
            // present but empty or non-list value just yields zero products.
            if (!root.ContainsKey(Resources.Strings.Bgq())) throw new FormatException(Resources.Strings.BgR());
            // The comparer ignores case, so "ABC" and "abc" count as the same code; the first
            // record is kept and later ones are refused.
            var codes = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in GetList(root, Resources.Strings.Bgq()))
            {
                // Items that are not objects are skipped silently and do not appear in Errors.
                var fields = AsDictionary(item); if (fields == null) continue;
                var product = new ProductRecord();
                product.Code = GetText(fields, Resources.Strings.Bgr());
                product.DisplayName = GetText(fields, Resources.Strings.BgS());
                product.Revision = GetText(fields, Resources.Strings.Bgs());
                product.Category = GetText(fields, Resources.Strings.BgT()).ToLowerInvariant();
                product.FileSize = GetLong(fields, Resources.Strings.Bgt());
                product.Label = GetText(fields, Resources.Strings.BgU());
                product.Families = GetStringList(fields, Resources.Strings.BgQ());
                product.Standards = GetStringList(fields, Resources.Strings.Bgq());
                // The checks run in this order and short-circuit, so codes.Add only runs for a
                // record whose code and revision already passed; an invalid record never reserves
                // its code and cannot make a later valid one look duplicated.
                var refusal =
                     !IsValidCode(product.Code) ? Resources.Strings.Bgv() //      codigo fora da convenção
                    : !IsValidName(product.Revision) ? Resources.Strings.BgV() // versao fora da convenção
                    : !codes.Add(product.Code) ? Resources.Strings.Bgu() //       código duplicado no manifesto
                    : Resources.Strings.q();
                // Each refusal is recorded as the code, or a placeholder when the code is empty,
                // then a separator and the reason; accepted records with no display name get their
                // code as the name.
                if (refusal.Length > 0) result.Errors.Add((product.Code.Length > 0 ? product.Code : Resources.Strings.BgW()) + Resources.Strings.eg() + refusal);
                else { if (product.DisplayName.Length == 0) product.DisplayName = product.Code; result.Products.Add(product); }
            }
            return result;
        }

        /// <summary>
        /// Completa uma família do catálogo com o guia publicado ao lado do .rfa.
        /// Um guia com código diferente do da família é recusado.
        /// </summary>
        public static void FillProduct(string json, ProductRecord product) // guia inválido → FormatException
        {
            // The product is changed in place, so when a FormatException is thrown partway
            // through, fields assigned before that point keep their new values.
            var root = ParseRoot(json);
            var code = GetText(root, Resources.Strings.Bgr());
            // An empty guide code skips the check; otherwise the match is ordinal and
            // case-sensitive, unlike the case-insensitive duplicate check in LoadCatalog.
            if (code.Length > 0 && !string.Equals(code, product.Code, StringComparison.Ordinal))
                throw new FormatException(Resources.Strings.Bgw() + code + Resources.Strings.dt());
            // Title, Note and Brand are overwritten unconditionally, even with empty text, unlike
            // the fields below, which change only when present.
            product.Title = GetText(root, Resources.Strings.BgX());
            product.Note = GetText(root, Resources.Strings.Bgx());
            product.Brand = GetText(root, Resources.Strings.BgY());
            var revision = GetText(root, Resources.Strings.Bgs());
            // A present revision must pass IsValidName before it replaces the one from the
            // manifest; an absent one keeps the manifest value.
            if (revision.Length > 0) { if (!IsValidName(revision)) throw new FormatException(Resources.Strings.Bgy()); product.Revision = revision; }
            var category = GetText(root, Resources.Strings.BgT());
            if (category.Length > 0) product.Category = category.ToLowerInvariant();
            var size = GetLong(root, Resources.Strings.Bgt());
            if (size > 0) product.FileSize = size;           // guia sem tamanho não apaga o do manifesto
            var families = GetStringList(root, Resources.Strings.BgZ());
            // Families from the guide replace the manifest list only when at least one non-blank
            // entry exists.
            if (families.Count > 0) product.Families = families;
            // Non-object items are skipped, and components without a Code are dropped after they
            // are built.
            product.Components = GetList(root, Resources.Strings.Bgz())
                .Select(item => AsDictionary(item))
                .Where(fields => fields != null)
                .Select(fields => new ComponentRef
                {
                    Label = GetText(fields, Resources.Strings.Bei()),
                    Code = GetText(fields, Resources.Strings.akK()),
                    Value = GetText(fields, Resources.Strings.CYy()),
                })
                .Where(component => component.Code.Length > 0)
                .ToList();
            // When the guide has components, Standards is rebuilt from their labels, dropping
            // blanks and repeats in first-seen order: labels A, "", A, B give [A, B].
            if (product.Components.Count > 0) product.Standards = product.Components.Select(component => component.Label).Where(label => label.Length > 0).Distinct().ToList();
            // Ranges without a label are dropped; a missing or unparsable minimum or maximum
            // becomes 0, which FormatDiameter treats as absent.
            product.Dimensions = GetList(root, Resources.Strings.BHA())
                .Select(item => AsDictionary(item))
                .Where(fields => fields != null)
                .Select(fields => new SizeRange
                {
                    Label = GetText(fields, Resources.Strings.akK()),
                    Unit = GetText(fields, Resources.Strings.SP()),
                    Symbol = GetText(fields, Resources.Strings.BMV()),
                    MinSize = GetDouble(fields, Resources.Strings.cNj()),
                    MaxSize = GetDouble(fields, Resources.Strings.cNK()),
                    Decimals = (int)GetLong(fields, Resources.Strings.cNk()),
                })
                .Where(range => range.Label.Length > 0)
                .ToList();
            // Unlike the other lists, attributes are kept even when their Name is empty; only
            // non-object items are skipped.
            product.Attributes = GetList(root, Resources.Strings.BHa())
                .Select(item => AsDictionary(item))
                .Where(fields => fields != null)
                .Select(fields => new AttributeRecord
                {
                    Name = GetText(fields, Resources.Strings.yU()),
                    Rank = (int)GetLong(fields, Resources.Strings.cNL()),
                    Unit = GetText(fields, Resources.Strings.yz()),
                    Symbol = GetText(fields, Resources.Strings.SO()),
                })
                .ToList();
            // Applications without a name are dropped; Values keeps the non-blank entries of each
            // application's list.
            product.Applications = GetList(root, Resources.Strings.BHB())
                .Select(item => AsDictionary(item))
                .Where(fields => fields != null)
                .Select(fields => new ApplicationRecord { Name = GetText(fields, Resources.Strings.akK()), Values = GetStringList(fields, Resources.Strings.BRT()) })
                .Where(application => application.Name.Length > 0)
                .ToList();
            product.Keywords = GetStringList(root, Resources.Strings.BHb());          // notas para o usuário
            // A product from LoadCatalog already has a non-empty DisplayName, so this check only
            // fails when the guide has no Title and DisplayName is empty, as in ParseProduct.
            if (product.ResolvedName().Length == 0)                  // sem nome útil, o guia é inválido
                throw new FormatException(Resources.Strings.BHC());
            // Stores the JSON text itself, or Resources.Strings.q() when it is null.
            product.SourcePath = json ?? Resources.Strings.q();
            product.IsLoaded = true;
        }

        /// <summary>Valida o guia da família e devolve seus dados; estrutura ruim falha a carga (FormatException).</summary>
        public static ProductRecord ParseProduct(string json)
        {
            // The JSON is parsed here for the code and parsed again inside FillProduct.
            var root = ParseRoot(json);
            var product = new ProductRecord { Code = GetText(root, Resources.Strings.Bgr()) };
            // The code is validated before FillProduct, and since both read the same JSON, the
            // code check inside FillProduct always passes here.
            if (!IsValidCode(product.Code)) throw new FormatException(Resources.Strings.BHc());
            FillProduct(json, product);
            // FillProduct checks a revision only when the guide supplies one; this check also
            // refuses a guide with none, since an empty Revision fails IsValidName.
            if (!IsValidName(product.Revision)) throw new FormatException(Resources.Strings.BHD()); // versao fora da convenção é recusada
            // Title is non-empty at this point, because DisplayName was empty and FillProduct
            // would otherwise have thrown on the resolved name.
            product.DisplayName = product.Title.Length > 0 ? product.Title : product.Code;
            product.IsValidated = true;
            return product;
        }

        // ----------------------------------------------------------------
        // Seções por segmento
        // ----------------------------------------------------------------
        private static string StripAccents(string text) // acentos e caixa só na comparação
        {
            // FormD splits an accented letter into its base and a combining mark, and the marks
            // are dropped: " Água " becomes "agua".
            var decomposed = (text ?? Resources.Strings.q()).Normalize(NormalizationForm.FormD);
            var builder = new System.Text.StringBuilder();
            foreach (var ch in decomposed)
                if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark) builder.Append(ch);
            return builder.ToString().Normalize(NormalizationForm.FormC).Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Both sides are stripped on every call and the first KnownFamilies entry that matches
        /// wins, so an entry spelled with accents matches the same word typed without them or in
        /// other case.
        /// </summary>
        public static string MatchFamily(string text) // grafias diferentes convergem para a categoria conhecida
        {
            var key = StripAccents(text);
            foreach (var family in KnownFamilies) if (StripAccents(family) == key) return family;
            return OtherLabel;
        }

        /// <summary>Seções (segmentos conhecidos + Outros); uma família pode aparecer em mais de uma.</summary>
        public static List<KeyValuePair<string, List<ProductRecord>>> GroupByFamily(IEnumerable<ProductRecord> products)
        {
            // Every known family gets a list up front, so each appears in the result even when
            // empty; Others is shown only when it has products.
            var sections = new Dictionary<string, List<ProductRecord>>();
            foreach (var family in KnownFamilies) sections[family] = new List<ProductRecord>();
            sections[OtherLabel] = new List<ProductRecord>();
            foreach (var product in products ?? new ProductRecord[0])
            {
                // Distinct runs after mapping, so two spellings of the same family put the product
                // in that section only once, and no families at all means Others.
                var families = product.Families.Select(MatchFamily).Distinct().ToList();
                if (families.Count == 0) families.Add(OtherLabel);
                // ProductRecord does not override Equals, so Contains compares references; it only
                // stops the same instance from being added twice, for example when it is passed in
                // twice.
                foreach (var family in families) if (!sections[family].Contains(product)) sections[family].Add(product);
            }
            var result = new List<KeyValuePair<string, List<ProductRecord>>>();
            foreach (var family in KnownFamilies.Concat(new[] { OtherLabel }))
            {
                // Products are sorted by accent-stripped, lowercased display name using ordinal
                // comparison, with the code as tie-breaker.
                var list = sections[family].OrderBy(p => StripAccents(p.DisplayName), StringComparer.Ordinal)
                    .ThenBy(p => p.Code, StringComparer.Ordinal).ToList();
                if (family != OtherLabel || list.Count > 0) result.Add(new KeyValuePair<string, List<ProductRecord>>(family, list));
            }
            return result;
        }
        public static string FormatSize(long bytes)
        {
            // Zero or negative sizes, including unknown ones, return a fixed placeholder.
            if (bytes <= 0) return Resources.Strings.pw();
            // Example: 300 bytes rounds to 0 and is raised to 1; 2560 bytes is 2.5 and
            // Math.Round's default banker's rounding gives 2; 1048576 bytes and above are shown as
            // a fraction of 1048576 using the resource format.
            return bytes < 1048576L ? Math.Max(1, (int)Math.Round(bytes / 1024.0)).ToString(DisplayCulture) + Resources.Strings.BHd()
                                  : (bytes / 1048576.0).ToString(Resources.Strings.avT(), DisplayCulture) + Resources.Strings.BHE();
        }

        // ----------------------------------------------------------------
        // Texto do painel (uma linha por família)
        // ----------------------------------------------------------------
        public static string FormatDiameter(ProductRecord product)
        {
            // Example: ranges (0, 50) and (20, 100) give min 20 and max 100, since a zero minimum
            // falls back to its maximum; a single range (0, 50) shows only 50, because max is not
            // above min.
            var ranges = product.Dimensions.Where(range => range.MaxSize > 0).ToList();
            if (ranges.Count == 0) return Resources.Strings.q();
            var min = ranges.Min(range => range.MinSize > 0 ? range.MinSize : range.MaxSize);
            var max = ranges.Max(range => range.MaxSize);
            return Resources.Strings.BHe() + min.ToString(Resources.Strings.KP(), DisplayCulture) + (max > min ? Resources.Strings.eu() + max.ToString(Resources.Strings.KP(), DisplayCulture) : Resources.Strings.q()) + Resources.Strings.IG();
        }

        public static string BuildDescription(ProductRecord product)
        {
            // Lines are joined in a fixed order: note, diameter, size, standards, then the family
            // list; the size line is always present, even as the placeholder.
            var lines = new List<string>();
            if (product.Note.Length > 0) lines.Add(product.Note);
            var diameter = FormatDiameter(product);  // vazio quando não há limites
            if (diameter.Length > 0) lines.Add(diameter);
            lines.Add(FormatSize(product.FileSize));
            if (product.Standards.Count > 0) lines.Add(Resources.Strings.BHF() + string.Join(Resources.Strings.dr(), product.Standards));
            // Added only when the families map to more than one distinct section, which can
            // include Others when some entries match no known family.
            if (product.Families.Select(MatchFamily).Distinct().Count() > 1)
                lines.Add(string.Join(Resources.Strings.dO(), product.Families.Select(MatchFamily).Distinct())); // pertencimento múltiplo visível na interface
            return string.Join(Resources.Strings.Jy(), lines);
        }

        public static string SanitizeFileName(string name)
        {
            // Each invalid file-name character becomes '_', then spaces and dots are trimmed from
            // both ends: "a/b." becomes "a_b".
            foreach (var invalid in Path.GetInvalidFileNameChars())
                name = (name ?? Resources.Strings.q()).Replace(invalid, '_');
            name = (name ?? Resources.Strings.q()).Trim(' ', '.');
            // An empty result returns the same resource text that BuildCacheFileName puts between
            // code and revision.
            return name.Length != 0 ? name : Resources.Strings.S();
        }

        /// <summary>Nome da .rfa publicada: codigo_versao.</summary>
        public static string BuildCacheFileName(string code, string revision) => SanitizeFileName(code) + Resources.Strings.S() + SanitizeFileName(revision) + Resources.Strings.Bfu();

        /// <summary>Nome do guia ao lado da .rfa: codigo_versao.</summary>
        public static string BuildManifestFileName(string code, string revision) => SanitizeFileName(code) + Resources.Strings.S() + SanitizeFileName(revision) + Resources.Strings.BHf();

        /// <summary>(codigo, versao) de um nome de arquivo do cache, ou null se não for um.</summary>
        public static Tuple<string, string> ParseFileName(string path)
        {
            var name = Path.GetFileName(path ?? Resources.Strings.q());
            // The extension is lowercased before it is compared with the two resource extensions;
            // any other extension returns null.
            var extension = Path.GetExtension(name).ToLowerInvariant();
            if (extension != Resources.Strings.Bfu() && extension != Resources.Strings.BHf()) return null;
            name = name.Substring(0, name.Length - extension.Length);
            // Example: "TUBO_X_1.2" splits at its last '_' into code "TUBO_X" and revision "1.2",
            // and both must then pass their checks.
            var separator = name.LastIndexOf('_');
            // A separator at index 0 would leave the code empty, and one at the end would leave
            // the revision empty; both return null, as does a name without '_'.
            if (separator <= 0 || separator == name.Length - 1) return null;
            var code = name.Substring(0, separator);
            var revision = name.Substring(separator + 1);
            return IsValidCode(code) && IsValidName(revision) ? Tuple.Create(code, revision) : null;
        }

        // ----------------------------------------------------------------
        // Cache: decisão Usar / Baixar / Baixar arquivo corrompido
        // ----------------------------------------------------------------
        public enum DecisaoCache { Usar, Baixar, BaixarCorrompido }

        /// <summary>
        /// Checked in this order: a missing file or a local hash that is not valid hex means a
        /// plain download; a mismatch means a download flagged as corrupted. A malformed published
        /// hash next to a valid local one also ends in BaixarCorrompido, because AreSameCode fails.
        /// </summary>
        public static DecisaoCache DecideCache(bool exists, string publishedSha, string localSha)
        {
            if (!exists) return DecisaoCache.Baixar;        // arquivo ausente
            if (!IsValidSlug(localSha)) return DecisaoCache.Baixar;     // SHA local ainda não calculado
            if (!AreSameCode(publishedSha, localSha)) return DecisaoCache.BaixarCorrompido; // SHA diferente do publicado
            return DecisaoCache.Usar;
        }

        /// <summary>Compara o SHA publicado com o SHA local.</summary>
        public static bool AreSameCode(string publishedSha, string localSha) =>
            IsValidSlug(publishedSha) && IsValidSlug(localSha) && string.Equals(publishedSha, localSha, StringComparison.OrdinalIgnoreCase);

        public static string ToHex(byte[] data)
        {
            // Capacity assumes two characters per byte, matching a two-digit hex format.
            var builder = new StringBuilder(data.Length * 2);
            foreach (var value in data) builder.Append(value.ToString(Resources.Strings.afJ()));
            return builder.ToString();
        }
        /// <summary>
        /// A new SHA256 instance is created and disposed on each call.
        /// </summary>
        public static string ComputeSha256(byte[] data) { using (var sha = SHA256.Create()) return ToHex(sha.ComputeHash(data)); }

        /// <summary>SHA-256 de um arquivo em disco; null se não der.</summary>
        public static string ComputeFileHash(string path)
        {
            // Any failure (missing file, locked file, bad path) yields null, which IsValidSlug
            // rejects, so DecideCache then chooses a plain download.
            try { using (var sha = SHA256.Create()) using (var stream = File.OpenRead(path)) return ToHex(sha.ComputeHash(stream)); }
            catch { return null; }
        }

        /// <summary>Arquivos da MESMA família em outras versões.</summary>
        public static List<string> FindOtherVersions(IEnumerable<string> files, string code, string revision)
        {
            // Code and revision are compared ordinally and case-sensitively; both cache and guide
            // files of other revisions are returned, and names ParseFileName rejects are ignored.
            var others = new List<string>();
            foreach (var file in files ?? new string[0])
            {
                var parsed = ParseFileName(file);
                if (parsed != null && parsed.Item1 == code && parsed.Item2 != revision) others.Add(file);
            }
            return others;
        }

        /// <summary>Compara versões: numérico quando as duas são x.y.z, caso contrário ordinal.</summary>
        public static int CompareVersions(string left, string right)
        {
            // Version.TryParse needs two to four numeric parts: "1.10" beats "1.9" numerically,
            // where ordinal order would rank it lower; if either side is something like
            // "1.2-beta", both are compared ordinally.
            Version leftVersion, rightVersion;
            return Version.TryParse(left, out leftVersion) && Version.TryParse(right, out rightVersion)
                ? leftVersion.CompareTo(rightVersion)
                : string.CompareOrdinal(left, right);
        }

        /// <summary>Lê o cache local: maior versão por família com .rfa presente e guia legível.</summary>
        public static CatalogResult ScanCatalogFolder(string folder)
        {
            // A null, empty or missing folder returns the empty fallback result with no errors.
            var result = new CatalogResult { IsFallback = true, Families = KnownFamilies.ToList() };
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return result;
            var latest = new Dictionary<string, ProductRecord>();
            foreach (var file in Directory.GetFiles(folder, Resources.Strings.BHG()))
            {
                var parsed = ParseFileName(file);
                // The file name has to parse, and the matching cache file built from the same code
                // and revision has to exist beside it.
                if (parsed == null || !File.Exists(Path.Combine(folder, BuildCacheFileName(parsed.Item1, parsed.Item2)))) continue; // guia sem .rfa não conta
                ProductRecord product, existing;
                // Any read or validation failure is recorded with the bare file name and the
                // message, and the file is skipped.
                try { product = ParseProduct(File.ReadAllText(file, Encoding.UTF8)); }
                catch (Exception ex) { result.Errors.Add(Path.GetFileName(file) + Resources.Strings.eg() + ex.Message); continue; }
                // Code and revision inside the guide must equal, ordinally, those taken from its
                // file name.
                if (product.Code != parsed.Item1 || product.Revision != parsed.Item2) { result.Errors.Add(Path.GetFileName(file) + Resources.Strings.BHg()); continue; } // nome divergente do conteúdo
                // Only a strictly higher revision replaces the stored one, so between equal
                // revisions whichever file Directory.GetFiles lists first is kept, and that order
                // is not guaranteed.
                if (!latest.TryGetValue(product.Code, out existing) || CompareVersions(product.Revision, existing.Revision) > 0) latest[product.Code] = product; // só uma versão por família
            }
            // DisplayName here is the guide's Title, set by ParseProduct; sorting ignores case.
            result.Products = latest.Values.OrderBy(p => p.DisplayName, StringComparer.OrdinalIgnoreCase).ToList();
            return result;
        }

        // ----------------------------------------------------------------
        // Aplicação idempotente de parâmetros: política pura, testável sem Revit —
        // o que criar, o que reutilizar e o que depende da escolha do usuário.
        // ----------------------------------------------------------------
        public enum Acao { Criar, UsarExistente, Sobrescrever, Completar, Pular }

        /// <summary>
        /// DecideAction only tells UsarExistente apart from the rest; the other three modes all
        /// give the same outcomes there.
        /// </summary>
        public enum Modo { UsarExistente, Sobrescrever, ModoCarpeta, RutasOriginales } // escolha do usuário para o que JÁ existe no projeto

        /// <summary>
        /// Keys are NormalizeText results compared ordinally, so names differing only in case are
        /// distinct; ExistingAttributes maps a lookup code to its normalized label.
        /// </summary>
        public sealed class ExistingSnapshot // estado acumulado do projeto ao longo das famílias
        {
            public HashSet<string> ExistingProducts = new HashSet<string>(StringComparer.Ordinal);
            public HashSet<string> ExistingSizes = new HashSet<string>(StringComparer.Ordinal);
            public HashSet<string> ExistingApplications = new HashSet<string>(StringComparer.Ordinal);
            public Dictionary<string, string> ExistingAttributes = new Dictionary<string, string>(StringComparer.Ordinal);
            /// <summary>
            /// PlanAll plans against this copy, leaving the caller's snapshot unchanged; the
            /// caller's snapshot changes only when ApplyPlan is called on it directly.
            /// </summary>
            public ExistingSnapshot Clone() => new ExistingSnapshot // cópia independente para o dry-run
            {
                ExistingProducts = new HashSet<string>(ExistingProducts, StringComparer.Ordinal),
                ExistingSizes = new HashSet<string>(ExistingSizes, StringComparer.Ordinal),
                ExistingApplications = new HashSet<string>(ExistingApplications, StringComparer.Ordinal),
                ExistingAttributes = new Dictionary<string, string>(ExistingAttributes, StringComparer.Ordinal),
            };
        }

        /// <summary>
        /// Kind holds one of the resource kind texts compared in PlanProduct and ApplyPlan, and
        /// Target the normalized name the action applies to.
        /// </summary>
        public sealed class PlanEntry
        {
            public string Kind = "";
            public string Target = "";
            public Acao Action = Acao.Criar;
            public string Note = ""; //                                    texto do que falta/diverge (para a confirmação)
        }

        /// <summary>
        /// Status holds one of two resource markers: one when a component supplied the code, the
        /// other when the code came from TextHelpers.StandardCatalog. SortOrder stays int.MaxValue
        /// for groups not found there, placing them after catalog-known ones.
        /// </summary>
        public sealed class FamilyGroup
        {
            public string Name = "";
            public string Code = "";
            public string Family = "";
            public string Status = "";
            public int SortOrder = int.MaxValue;
        }

        /// <summary>
        /// NFC makes precomposed and decomposed forms of the same accented text equal; case is left
        /// as is.
        /// </summary>
        private static string NormalizeText(string text) => (text ?? Resources.Strings.q()).Normalize(NormalizationForm.FormC).Trim(); // NFC + trim em toda comparação

        /// <summary>
        /// Missing means Criar. Existing means UsarExistente under that mode or for the lookup kind
        /// in any mode; otherwise the dimension kind gets Completar and every other kind
        /// Sobrescrever. Example: an existing application under Sobrescrever gives Sobrescrever.
        /// </summary>
        public static Acao DecideAction(string kind, bool exists, Modo mode) => exists ? (mode == Modo.UsarExistente || kind == Resources.Strings.aTd() ? Acao.UsarExistente : kind == Resources.Strings.BHH() ? Acao.Completar : Acao.Sobrescrever) : Acao.Criar; // não existe ⇒ criar; divergência vai ao Modo

        /// <summary>Necessidades de UMA família em relação ao estado acumulado.</summary>
        public static List<PlanEntry> PlanProduct(ProductRecord product, ExistingSnapshot snapshot, Modo mode)
        {
            var entries = new List<PlanEntry>();
            // The product's target is its normalized resolved name, which ApplyPlan records when
            // the action is Criar.
            var productAction = DecideAction(Resources.Strings.aTD(), snapshot.ExistingProducts.Contains(NormalizeText(product.ResolvedName())), mode);
            entries.Add(new PlanEntry { Kind = Resources.Strings.aTD(), Target = NormalizeText(product.ResolvedName()), Action = productAction, Note = productAction == Acao.Sobrescrever ? Resources.Strings.BHh() : Resources.Strings.q() });
            // Only UsarExistente on the product skips details; Sobrescrever on the product still
            // plans dimensions and applications normally.
            var skipDetails = productAction == Acao.UsarExistente; // família existente reutilizada: limites e parâmetros ficam como estão
            // Labels are normalized before Distinct, so duplicates differing only in surrounding
            // space or Unicode form produce one entry.
            foreach (var label in product.Dimensions.Select(range => NormalizeText(range.Label)).Distinct())
            {
                if (skipDetails) entries.Add(new PlanEntry { Kind = Resources.Strings.BHH(), Target = label, Action = Acao.Pular, Note = Resources.Strings.BHI() });
                else { var action = DecideAction(Resources.Strings.BHH(), snapshot.ExistingSizes.Contains(label), mode); entries.Add(new PlanEntry { Kind = Resources.Strings.BHH(), Target = label, Action = action, Note = action == Acao.Completar ? Resources.Strings.BHi() : Resources.Strings.q() }); }
            }
            // Names come from GetApplicationNames, so products without named applications plan
            // their attribute units instead.
            foreach (var name in product.GetApplicationNames().Select(NormalizeText).Distinct())
            {
                if (skipDetails) entries.Add(new PlanEntry { Kind = Resources.Strings.aNO(), Target = name, Action = Acao.Pular, Note = Resources.Strings.BHJ() });
                else entries.Add(new PlanEntry { Kind = Resources.Strings.aNO(), Target = name, Action = DecideAction(Resources.Strings.aNO(), snapshot.ExistingApplications.Contains(name), mode) });
            }
            // Component lookups are planned even when skipDetails is set.
            foreach (var component in product.Components)
            {
                var code = NormalizeText(component.Code); var label = NormalizeText(component.Label);
                // Only lookup entries are compared, so repeated codes within one product plan a
                // single entry and the first component wins.
                if (entries.Any(entry => entry.Kind == Resources.Strings.aTd() && entry.Target == code)) continue; // não repetir o lookup já estabelecido para o nome
                // An exact code already in the snapshot is reused whatever its stored label.
                if (snapshot.ExistingAttributes.ContainsKey(code)) entries.Add(new PlanEntry { Kind = Resources.Strings.aTd(), Target = code, Action = Acao.UsarExistente, Note = Resources.Strings.BHj() + label });
                else
                {
                    // Labels match ignoring case; if several codes share the label, the first one
                    // the dictionary enumerates is chosen.
                    var match = label.Length == 0 ? null : snapshot.ExistingAttributes.Where(pair => string.Equals(NormalizeText(pair.Value), label, StringComparison.OrdinalIgnoreCase)).Select(pair => pair.Key).FirstOrDefault(); // nome já associado ao mesmo rótulo reutiliza o lookup
                    // The new code is planned as UsarExistente, and ApplyPlan records only Criar
                    // entries, so it is not added to the snapshot.
                    if (match != null) entries.Add(new PlanEntry { Kind = Resources.Strings.aTd(), Target = code, Action = Acao.UsarExistente, Note = Resources.Strings.BHK() + label + Resources.Strings.BHk() + match + Resources.Strings.RB() });
                    else entries.Add(new PlanEntry { Kind = Resources.Strings.aTd(), Target = code, Action = Acao.Criar, Note = Resources.Strings.BHj() + label + (component.Value.Length > 0 ? Resources.Strings.dr() + component.Value : Resources.Strings.q()) });
                }
            }
            return entries;
        }

        /// <summary>Atualiza o estado acumulado com o que cada necessidade criaria (vale para o dry-run e para a execução real).</summary>
        public static void ApplyPlan(ExistingSnapshot snapshot, ProductRecord product, IEnumerable<PlanEntry> entries)
        {
            // Only Criar entries change state; the targets of the other actions already exist.
            foreach (var entry in entries.Where(e => e.Action == Acao.Criar))
            {
                if (entry.Kind == Resources.Strings.aTD()) snapshot.ExistingProducts.Add(entry.Target);
                else if (entry.Kind == Resources.Strings.BHH()) snapshot.ExistingSizes.Add(entry.Target);
                else if (entry.Kind == Resources.Strings.aNO()) snapshot.ExistingApplications.Add(entry.Target);
                else if (entry.Kind == Resources.Strings.aTd())
                { var component = product.Components.FirstOrDefault(c => NormalizeText(c.Code) == entry.Target); snapshot.ExistingAttributes[entry.Target] = component != null ? NormalizeText(component.Label) : Resources.Strings.q(); }
            }
        }

        /// <summary>Dry-run: processa as famílias em ordem sobre uma cópia do estado, simulando o efeito de cada uma.</summary>
        public static List<KeyValuePair<ProductRecord, List<PlanEntry>>> PlanAll(IEnumerable<ProductRecord> products, ExistingSnapshot snapshot, Modo mode)
        {
            // Order matters: if two products share dimension "DN" and the mode is Sobrescrever,
            // the first gets Criar and the second, seeing it as existing, gets Completar.
            var state = snapshot.Clone();
            var plan = new List<KeyValuePair<ProductRecord, List<PlanEntry>>>();
            foreach (var product in products)
            {
                var entries = PlanProduct(product, state, mode);
                ApplyPlan(state, product, entries);
                plan.Add(new KeyValuePair<ProductRecord, List<PlanEntry>>(product, entries));
            }
            return plan;
        }
        public static string ActionLabel(Acao action, bool done)
        {
            // done picks one of two resource texts per action; Pular and any other value share the
            // default pair.
            switch (action)
            {
                case Acao.Criar: return done ? Resources.Strings.BHL() : Resources.Strings.vB();
                case Acao.UsarExistente: return done ? Resources.Strings.BHM() : Resources.Strings.BHl();
                case Acao.Sobrescrever: return done ? Resources.Strings.BHN() : Resources.Strings.BHm();
                case Acao.Completar: return done ? Resources.Strings.BHO() : Resources.Strings.BHn();
                default: return done ? Resources.Strings.BHP() : Resources.Strings.BHo();
            }
        }

        // ----------------------------------------------------------------
        // Agrupamento por segmento
        // ----------------------------------------------------------------
        public static string ToKnownFamily(string text)
        {
            // Matches are exact and ordinal after trimming, except the fourth family, which
            // matches by prefix; the fixed indices tie this to the order of KnownFamilies.
            var value = (text ?? Resources.Strings.q()).Trim();
            if (value == Resources.Strings.aSu() || value == Resources.Strings.aSV()) return KnownFamilies[0];
            if (value == Resources.Strings.asK() || value == Resources.Strings.ask()) return KnownFamilies[1];
            if (value == Resources.Strings.BDD()) return KnownFamilies[2];
            if (value.StartsWith(Resources.Strings.asl(), StringComparison.Ordinal)) return KnownFamilies[3];
            return OtherLabel;
        }

        /// <summary>Agrupa os grupos das famílias por segmento conhecido + Outros.</summary>
        public static List<KeyValuePair<string, List<FamilyGroup>>> GroupByGroup(IEnumerable<ProductRecord> products)
        {
            // Groups are keyed by normalized name ignoring case and shared across all products.
            var groups = new Dictionary<string, FamilyGroup>(StringComparer.OrdinalIgnoreCase);
            // Entries are used here only for their Abbreviation, Name and Classification.
            var knownGroups = TextHelpers.StandardCatalog;
            foreach (var product in products ?? new ProductRecord[0])
            {
                // Every non-blank standard and component label creates a group, even one no
                // component will claim.
                foreach (var name in product.Standards.Concat(product.Components.Select(c => c.Label)).Select(NormalizeText).Where(text => text.Length > 0))
                    if (!groups.ContainsKey(name)) groups[name] = new FamilyGroup { Name = name };
                foreach (var component in product.Components)
                {
                    FamilyGroup group; var key = NormalizeText(component.Label);
                    // Once a component has claimed a group, later components with the same label,
                    // from any product, are ignored.
                    if (key.Length == 0 || !groups.TryGetValue(key, out group) || group.Status == Resources.Strings.BHp()) continue;
                    var code = NormalizeText(component.Code);
                    if (code.Length == 0) continue;
                    group.Code = code; group.Status = Resources.Strings.BHp();
                    // The family comes from the component's Value only when it is non-empty;
                    // otherwise the catalog lookup below may set it.
                    if (component.Value.Length > 0) group.Family = ToKnownFamily(component.Value);
                }
            }
            foreach (var group in groups.Values)
            {
                var index = -1;
                // Linear search by abbreviation ignoring case; the found index becomes SortOrder,
                // so catalog order drives the order in each section.
                for (var i = 0; i < knownGroups.Count; i++)
                    if (string.Equals(knownGroups[i].Abbreviation, group.Name, StringComparison.OrdinalIgnoreCase)) { index = i; break; }
                if (index >= 0)
                {
                    group.SortOrder = index;
                    // The catalog name fills the code only when no component claimed the group.
                    if (group.Status.Length == 0) { group.Code = knownGroups[index].Name; group.Status = Resources.Strings.BHQ(); }
                    if (group.Family.Length == 0) group.Family = ToKnownFamily(knownGroups[index].Classification);
                }
                // Applied after all other assignments, so excluded names always land in
                // KnownFamilies[2].
                if (ExcludedNames.Any(excluded => string.Equals(excluded, group.Name, StringComparison.OrdinalIgnoreCase))) group.Family = KnownFamilies[2];
                if (group.Family.Length == 0) group.Family = OtherLabel;
            }
            var result = new List<KeyValuePair<string, List<FamilyGroup>>>();
            foreach (var family in KnownFamilies.Concat(new[] { OtherLabel }))
            {
                var list = groups.Values.Where(g => g.Family == family)
                    .OrderBy(g => g.SortOrder).ThenBy(g => g.Name, StringComparer.OrdinalIgnoreCase).ToList();
                // Unlike GroupByFamily, empty known sections are left out here as well.
                if (list.Count > 0) result.Add(new KeyValuePair<string, List<FamilyGroup>>(family, list));
            }
            return result;
        }

        // ----------------------------------------------------------------
        // Progresso e falhas — mensagem operacional com próximo passo claro
        // ----------------------------------------------------------------
        public static string ErrorMessage(int status, string reason, string host = "familias.example")
        {
            // Known reasons are checked before the status, so a recognized reason wins even when a
            // status is also given.
            if (reason == Resources.Strings.Bgl()) return Resources.Strings.BHq();
            // This reason and the next one embed the host name in their messages.
            if (reason == Resources.Strings.auO())
                return Resources.Strings.BHR() + host + Resources.Strings.BHr();
            if (reason == Resources.Strings.BHS())
                return Resources.Strings.BHs() + host + Resources.Strings.BHT();
            if (reason == Resources.Strings.BHt()) return Resources.Strings.BHU();
            if (reason == Resources.Strings.BHu()) return Resources.Strings.BHV();
            if (reason == Resources.Strings.BHv()) return Resources.Strings.BHW();
            switch (status)
            {
                // 401, 403, 404 and 429 each have their own message; other statuses fall to the
                // ranges below.
                case 401: return Resources.Strings.BHw();
                case 403: return Resources.Strings.BHX();
                case 404: return Resources.Strings.BHx();
                case 429: return Resources.Strings.BHY();
                default:
                    // Any status from 500 up shares one message that includes the number.
                    if (status >= 500) return Resources.Strings.BHy() + status.ToString() + Resources.Strings.BHZ();
                    if (status > 0) return Resources.Strings.BHz() + status.ToString() + Resources.Strings.Lt();
                    // Status 0 or negative with no recognized reason gets a generic message.
                    return Resources.Strings.BhA();
            }
        }
        /// <summary>
        /// Retries cover the same two host reasons as ErrorMessage plus any status from 500 up; 429
        /// is not retryable here.
        /// </summary>
        public static bool IsRetryable(int status, string reason) => reason == Resources.Strings.auO() || reason == Resources.Strings.BHS() || status >= 500; // falha transitória

        // ----------------------------------------------------------------
        // Guardas de caminho e nome
        // ----------------------------------------------------------------
        public static string DetectSourceTag(string path, string fileName)
        {
            // A blank file name is replaced by a resource default before
            // TextHelpers.CheckReservedFileName runs; if its result contains the marker, the first
            // tag is returned.
            if (TextHelpers.CheckReservedFileName(path, string.IsNullOrWhiteSpace(fileName) ? Resources.Strings.wn() : fileName).Contains(Resources.Strings.Bha())) return Resources.Strings.BhB();
            // Otherwise the path, a separator and the bare file name (directory parts stripped)
            // are searched for a second marker, ignoring case; no match returns
            // Resources.Strings.q().
            if ((path + Resources.Strings.es() + Path.GetFileName(fileName ?? Resources.Strings.q())).IndexOf(Resources.Strings.Bhb(), StringComparison.OrdinalIgnoreCase) >= 0) return Resources.Strings.BhC();
            return Resources.Strings.q();
        }
    }
}
