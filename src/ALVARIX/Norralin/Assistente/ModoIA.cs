namespace ALVARIX.Norralin.Assistente
{
    /// <summary>The assistant's mode: Pro talks to a cloud provider, Gratis to the local Ollama server.</summary>
    public enum ModoIA
    {
        Pro,
        Gratis,
    }
}
