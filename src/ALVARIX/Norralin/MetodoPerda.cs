namespace ALVARIX.Norralin
{
    /// <summary>The head-loss formula, in the order of the settings dialog's choices.</summary>
    public enum MetodoPerda
    {
        FairWhippleHsiao,
        HazenWilliams,
        DarcyWeisbach,
    }
}
