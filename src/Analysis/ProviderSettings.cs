/*
 * Maps values of the Provedor enum to fixed settings: a position in a fixed provider order, a base
 * address, supported model names and a display name, alongside two shared model-name arrays and an
 * endpoint constant. Everything is static and read-only, and each lookup is a switch or array
 * access with a fallback, so an unknown or out-of-range input still yields a value instead of
 * throwing. The one exception is GetBaseUrl, which returns null for two providers.
 */
using System;
using ALVARIX.Norralin.Assistente;

namespace Analysis
{
    internal static class ProviderSettings
    {
        public const string ApiEndpoint = "https://generativelanguage.googleapis.com/v1beta/openai/chat/completions";

        public static readonly string[] AllModelNames = { Resources.Strings.cGp(), Resources.Strings.cGQ(), Resources.Strings.cGq(), Resources.Strings.cGR(), Resources.Strings.cGr(), Resources.Strings.cGS() };
        /// <summary>
        /// Holds the same names as AllModelNames in the same order, minus its fifth entry, so it
        /// has five names against six.
        /// </summary>
        public static readonly string[] FallbackModelNames = { Resources.Strings.cGp(), Resources.Strings.cGQ(), Resources.Strings.cGq(), Resources.Strings.cGR(), Resources.Strings.cGS() };

        /// <summary>
        /// The position in this array is the index used by GetProviderAt and IndexOfProvider.
        /// Ollama is not listed, so it has no slot of its own.
        /// </summary>
        public static readonly Provedor[] ProviderOrder = { Provedor.XAI, Provedor.OpenAI, Provedor.Anthropic, Provedor.Azure, Provedor.Gemini };

        public static Provedor GetProviderAt(int index)
        {
            // Out-of-range indexes fall back to the first entry, so with five entries both 5 and
            // -1 return XAI.
            if (index < 0 || index >= ProviderOrder.Length)
            {
                return Provedor.XAI;
            }
            return ProviderOrder[index];
        }

        public static int IndexOfProvider(Provedor provider)
        {
            int num = Array.IndexOf(ProviderOrder, provider);
            if (num >= 0)
            {
                return num;
            }
            // Reached only for a value that is not in ProviderOrder, such as Ollama. Its numeric
            // enum value is capped at 3, so a value of 7 maps to 3 and a value of 2 stays 2.
            return Math.Min((int)provider, 3);
        }

        public static string GetBaseUrl(Provedor provider)
        {
            switch (provider)
            {
                case Provedor.OpenAI:
                    return Resources.Strings.cGF();
                case Provedor.Anthropic:
                    return Resources.Strings.cGf();
                case Provedor.Gemini:
                    return Resources.Strings.cGG();
                case Provedor.Azure:
                // Azure and Ollama get null instead of a fixed address, so callers must handle
                // null here.
                case Provedor.Ollama:
                    return null;
                // Covers XAI and any enum value not listed above.
                default:
                    return Resources.Strings.cGg();
            }
        }

        public static string[] GetSupportedModels(Provedor provider)
        {
            switch (provider)
            {
                case Provedor.OpenAI:
                    // Each call builds a new array, so a caller can change the result without
                    // affecting later calls.
                    return new string[3]
                    {
                        Resources.Strings.cGH(),
                        Resources.Strings.cGh(),
                        Resources.Strings.cGI()
                    };
                case Provedor.Anthropic:
                    return new string[3]
                    {
                        Resources.Strings.cGi(),
                        Resources.Strings.cGJ(),
                        Resources.Strings.cGj()
                    };
                case Provedor.Gemini:
                    return new string[3]
                    {
                        Resources.Strings.cGK(),
                        Resources.Strings.cGk(),
                        Resources.Strings.cGL()
                    };
                case Provedor.Azure:
                    // Azure gets an empty array, not null.
                    return new string[0];
                case Provedor.Ollama:
                    return new string[3]
                    {
                        Resources.Strings.CRG(),
                        Resources.Strings.cGl(),
                        Resources.Strings.cGM()
                    };
                default:
                    return new string[3]
                    {
                        Resources.Strings.BXR(),
                        Resources.Strings.BXq(),
                        Resources.Strings.BXQ()
                    };
            }
        }

        public static string GetDisplayName(Provedor provider)
        {
            switch (provider)
            {
                case Provedor.OpenAI:
                    return Resources.Strings.cGm();
                case Provedor.Anthropic:
                    return Resources.Strings.cGN();
                case Provedor.Gemini:
                    return Resources.Strings.cGn();
                case Provedor.Azure:
                    return Resources.Strings.cGO();
                case Provedor.Ollama:
                    return Resources.Strings.cGo();
                // XAI and any unlisted value fall through to this name.
                default:
                    return Resources.Strings.cGP();
            }
        }
    }
}
