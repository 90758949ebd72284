/*
 * ProviderCatalog holds a fixed list of fourteen catalog nodes, with lookups by key or by a
 * ComponentType's Unit and one joined text for all nodes. ProviderOption builds the entries of a
 * provider dropdown. LoadOptions reads settings through the replaceable LoaderFactory and sorts
 * providers into configured and unconfigured ones. It adds a local Ollama entry when the saved
 * settings file holds a valid endpoint, then moves the choice stored by SaveChoice to the top. The
 * static LoaderFactory and UseSavedFile fields are shared by every call, and file or loader errors
 * are swallowed, so a failure gives a shorter list rather than an exception.
 */
using Catalog;
using Analysis;
using ALVARIX.Norralin.Assistente;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Charting
{
    internal static class ProviderCatalog
    {
        /// <summary>
        /// JoinLabels follows this order. Several nodes share a Suffix or Tooltip value.
        /// </summary>
        public static readonly IReadOnlyList<CatalogNode> Nodes = new List<CatalogNode>
        {
            new CatalogNode { Key = Resources.Strings.ys(),     Prefix = Resources.Strings.BOo(), Suffix = Resources.Strings.BOP(), Tooltip = Resources.Strings.aAW() },
            new CatalogNode { Key = Resources.Strings.BOp(),    Prefix = Resources.Strings.BOQ(), Suffix = Resources.Strings.BOP(), Tooltip = Resources.Strings.aAW() },
            new CatalogNode { Key = Resources.Strings.BOq(),    Prefix = Resources.Strings.BOR(), Suffix = Resources.Strings.BOr(), Tooltip = Resources.Strings.aAw() },
            new CatalogNode { Key = Resources.Strings.BOS(),  Prefix = Resources.Strings.BOs(), Suffix = Resources.Strings.BOT(), Tooltip = Resources.Strings.aAw() },
            new CatalogNode { Key = Resources.Strings.BOt(), Prefix = Resources.Strings.cw(), Suffix = Resources.Strings.BOU(), Tooltip = Resources.Strings.BOu() },
            new CatalogNode { Key = Resources.Strings.BOV(),    Prefix = Resources.Strings.BOv(), Suffix = Resources.Strings.BOU(), Tooltip = Resources.Strings.BOu() },
            new CatalogNode { Key = Resources.Strings.BOW(),      Prefix = Resources.Strings.BOw(), Suffix = Resources.Strings.BOX(), Tooltip = Resources.Strings.BOx() },
            new CatalogNode { Key = Resources.Strings.BOY(),     Prefix = Resources.Strings.BOy(), Suffix = Resources.Strings.BOZ(), Tooltip = Resources.Strings.aAv() },
            new CatalogNode { Key = Resources.Strings.BOz(),    Prefix = Resources.Strings.BoA(), Suffix = Resources.Strings.BOZ(), Tooltip = Resources.Strings.aAv() },
            new CatalogNode { Key = Resources.Strings.Boa(),    Prefix = Resources.Strings.BoB(), Suffix = Resources.Strings.Bob(), Tooltip = Resources.Strings.aAv() },
            new CatalogNode { Key = Resources.Strings.BoC(),  Prefix = Resources.Strings.Boc(), Suffix = Resources.Strings.Bob(), Tooltip = Resources.Strings.aAv() },
            new CatalogNode { Key = Resources.Strings.BoD(),    Prefix = Resources.Strings.Bod(), Suffix = Resources.Strings.Bob(), Tooltip = Resources.Strings.aAv() },
            new CatalogNode { Key = Resources.Strings.BoE(),   Prefix = Resources.Strings.Boe(), Suffix = Resources.Strings.BOT(), Tooltip = Resources.Strings.yM() },
            new CatalogNode { Key = Resources.Strings.BoF(),   Prefix = Resources.Strings.Bof(), Suffix = Resources.Strings.BoG(), Tooltip = Resources.Strings.Bog() }
        };

        public static CatalogNode? FindByKey(string key)
        {
            // Keys are compared ordinally, ignoring case. The first node in list order wins, and
            // null is returned when none matches.
            return Nodes.FirstOrDefault(node => string.Equals(node.Key, key, StringComparison.OrdinalIgnoreCase));
        }

        public static CatalogNode? FindByOption(ComponentType? type)
        {
            // A null type returns null without a lookup.
            if (type != null) return FindByKey(type.Unit);
            return null;
        }

        public static string JoinLabels()
        {
            // Each node gives its Prefix and a separator, then either the Identifier values of its
            // matching items, joined with another separator, or fallback text with its Suffix. The
            // node texts are then joined together.
            return string.Join(Resources.Strings.KG(), Nodes.Select(node => node.Prefix + Resources.Strings.eg() + ((node.GetMatchingChildren().Count > 0) ? string.Join(Resources.Strings.dr(), node.GetMatchingChildren().Select(type => type.Identifier)) : (Resources.Strings.cNT() + node.Suffix + (Resources.Strings.dt())))));
        }
    }

    /// <summary>
    /// Item do dropdown: um fornecedor com o texto do campo de chave (Key de API ou URL
    /// da conexão local). A escolha fica gravada.
    /// </summary>
    internal sealed class ProviderOption
    {
        /// <summary>
        /// The default loads settings with a null path. LoadOptions treats a null factory or a
        /// thrown exception as having no settings at all.
        /// </summary>
        internal static Func<ProviderSettings2> LoaderFactory = () => ProviderSettings2.Load((string?)null);
        /// <summary>
        /// When false, LoadOptions skips the local Ollama entry taken from the settings file.
        /// </summary>
        internal static bool UseSavedFile = true;

        public Provedor Provider;

        public string DisplayName = Resources.Strings.q();
        public string ModelName = Resources.Strings.q();
        /// <summary>
        /// Set for Azure entries whose endpoint was built and for the local Ollama entry.
        /// </summary>
        public string? BaseUrl;
        public string ApiKey = Resources.Strings.q();
        /// <summary>
        /// A non-null Location keeps an entry out of the saved-choice match. It holds the config
        /// path for unconfigured providers, or the out text from a failed Azure endpoint build.
        /// </summary>
        public string? Location;

        public override string ToString() { return DisplayName; }

        /// <summary>
        /// SaveChoice writes this file and LoadOptions reads it back.
        /// </summary>
        private static string ChoiceFile() { return Path.Combine(AssistantService.DefaultDataFolder, Resources.Strings.BoH()); }

        /// <summary>
        /// AllModelNames is indexed by the enum's integer value, so the array order must follow
        /// Provedor.
        /// </summary>
        public static string BuildConfigPath(Provedor provider) { return Resources.Strings.Boh() + ProviderSettings.AllModelNames[(int)provider] + Resources.Strings.BoI() + ProviderSettings.AllModelNames[(int)provider] + Resources.Strings.Boi() + ProviderSettings.GetDisplayName(provider) + Resources.Strings.BoJ(); }

        /// <summary>
        /// Monta os itens do combo: fornecedores configurados, conexão local e escolha gravada.
        /// Fornecedores sem configuração ficam no fim da lista.
        /// </summary>
        public static List<ProviderOption> LoadOptions()
        {
            // configured holds configured entries and becomes the result. list holds unconfigured ones,
            // which are appended last.
            List<ProviderOption> configured = new List<ProviderOption>();
            List<ProviderOption> list = new List<ProviderOption>();
            ProviderSettings2? settings = null;
            // If the factory throws, settings stays null and every provider takes the unconfigured
            // branch.
            try { settings = LoaderFactory?.Invoke(); } catch { }
            foreach (Provedor provedor in ProviderSettings.ProviderOrder)
            {
                if (settings == null || !settings.HasProviderOverride(provedor))
                {
                    string? text2;
                    // Without settings, the model is the provider's first supported model, or a
                    // fallback resource when it has none.
                    if (settings == null) text2 = ProviderSettings.GetSupportedModels(provedor).FirstOrDefault() ?? Resources.Strings.q();
                    else text2 = settings.GetProviderValue(provedor);
                    string text = AssistantService.NormalizeModel(provedor, text2);
                    list.Add(new ProviderOption
                    {
                        Provider = provedor,
                        DisplayName = ProviderSettings.AllModelNames[(int)provedor] + Resources.Strings.Boj(),
                        ModelName = text,
                        ApiKey = Resources.Strings.q(),
                        Location = BuildConfigPath(provedor)
                    });
                }
                else
                {
                    ProviderOption option = new ProviderOption();
                    option.Provider = provedor;
                    option.DisplayName = ProviderSettings.AllModelNames[(int)provedor];
                    // Configured entries take their key from the provider override and their model
                    // from the normalized provider value.
                    option.ModelName = AssistantService.NormalizeModel(provedor, settings.GetProviderValue(provedor));
                    option.ApiKey = settings.GetProviderOverride(provedor);
                    if (provedor == Provedor.Azure)
                    {
                        string? text2;
                        // On success BaseUrl holds the endpoint. On null, the out text goes into
                        // Location, so this entry cannot be restored as the saved choice.
                        option.BaseUrl = ServiceUrls.BuildChatEndpoint(settings.Language, option.ModelName, settings.Culture, out text2);
                        if (option.BaseUrl == null) option.Location = text2;
                    }
                    configured.Add(option);
                }
            }
            try
            {
                // The local entry needs the settings file to exist and an endpoint that
                // ValidateLocalUrl accepts.
                if (UseSavedFile && File.Exists(ProviderSettings2.GetSettingsPath()))
                {
                    ProviderSettings2 local = ProviderSettings2.Load(ProviderSettings2.GetSettingsPath());
                    string? arg;
                    // The entry is added only when validation returns null, and the out value then
                    // becomes part of BaseUrl.
                    if (ServiceUrls.ValidateLocalUrl(local.Endpoint, out arg) == null)
                    {
                        configured.Add(new ProviderOption
                        {
                            Provider = Provedor.Ollama,
                            DisplayName = ProviderSettings.AllModelNames[4],
                            ModelName = local.GetProviderValue(Provedor.Ollama),
                            ApiKey = Resources.Strings.q(),
                            BaseUrl = arg + Resources.Strings.BoK()
                        });
                    }
                }
            }
            catch { }
            try
            {
                if (File.Exists(ChoiceFile()))
                {
                    // Expected layout: a provider id on the first line, model name on the second,
                    // and an optional flag on the third.
                    string[] array = File.ReadAllText(ChoiceFile()).Split('\n');
                    // Fewer than two lines, or a first line that is not an integer, leaves the
                    // order unchanged.
                    if (array.Length >= 2 && int.TryParse(array[0].Trim(), out int providerId))
                    {
                        // Only configured entries are searched. If the local Ollama entry and a
                        // configured Ollama entry both match, the earlier one in the list wins.
                        ProviderOption? saved = configured.FirstOrDefault(o => (int)o.Provider == providerId && o.Location == null);
                        // The third line counts as a flag only when its trimmed text equals the
                        // resource value.
                        bool flag = array.Length >= 3 && array[2].Trim() == Resources.Strings.Bok();
                        // For example, the file text "2\nabc" gives two lines, no flag and text3
                        // "abc". The model becomes "abc" only if NormalizeModel returns "abc"
                        // unchanged.
                        string text3 = array[1].Trim();
                        if (saved != null)
                        {
                            // The saved text replaces the model name only if it is non-empty and is
                            // either flagged or unchanged by normalization.
                            if (text3.Length > 0 && (flag || AssistantService.NormalizeModel(saved.Provider, text3) == text3))
                                saved.ModelName = text3;
                            // The match moves to the top even when its model name is kept.
                            configured.Remove(saved);
                            configured.Insert(0, saved);
                        }
                    }
                }
            }
            catch { }
            // The final order is the saved choice, then the other configured providers in
            // ProviderOrder, then the local entry, then the unconfigured providers.
            configured.AddRange(list);
            return configured;
        }

        public static void SaveChoice(Provedor provider, string modelName)
        {
            try
            {
                // The folder may not exist yet, so it is created first. Any failure leaves the
                // previous choice file as it was.
                Directory.CreateDirectory(AssistantService.DefaultDataFolder);
                // The provider goes in as its integer with invariant culture so int.TryParse in
                // LoadOptions can read it back. This layout must stay in step with the split on
                // '\n' there.
                File.WriteAllText(ChoiceFile(), ((int)provider).ToString(CultureInfo.InvariantCulture) + Resources.Strings.Lz() + modelName + Resources.Strings.BoL());
            }
            catch { }
        }
    }
}
