namespace Analysis
{
    internal class AuxiliaryOptions
    {
    }
}
