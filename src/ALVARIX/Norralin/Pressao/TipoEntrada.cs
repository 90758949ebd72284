namespace ALVARIX.Norralin.Pressao
{
    /// <summary>How a pressure input is edited.</summary>
    public enum TipoEntrada
    {
        Texto,
        Numero,
        Booleano,
    }
}
