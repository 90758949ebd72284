namespace ALVARIX.Norralin
{
    /// <summary>How a pump runs: continuously, on a schedule, or switched by a float.</summary>
    public enum RegimeBomba
    {
        Continuo,
        Horario,
        Boia,
    }
}
