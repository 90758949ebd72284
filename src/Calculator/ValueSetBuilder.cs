namespace Calculator
{
    public class ValueSetBuilder
    {
    }
}
