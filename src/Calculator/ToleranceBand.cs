namespace Calculator
{
    public class ToleranceBand
    {
    }
}
