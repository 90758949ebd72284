namespace ALVARIX.Norralin
{
    /// <summary>The head-loss formula.</summary>
    public enum MetodoPerda
    {
        HazenWilliams,
        DarcyWeisbach,
        FairWhippleHsiao,
    }
}
