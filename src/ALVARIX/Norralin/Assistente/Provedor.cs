namespace ALVARIX.Norralin.Assistente
{
    /// <summary>The AI provider. The order follows ProviderSettings.AllModelNames, whose fifth entry is Ollama.</summary>
    public enum Provedor
    {
        XAI,
        OpenAI,
        Anthropic,
        Azure,
        Ollama,
        Gemini,
    }
}
