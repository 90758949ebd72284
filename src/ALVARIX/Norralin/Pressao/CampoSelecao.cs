namespace ALVARIX.Norralin.Pressao
{
    /// <summary>The points the user picks for the pressure calculation.</summary>
    public enum CampoSelecao
    {
        Origem,
        Passagem,
        Boiler,
    }
}
