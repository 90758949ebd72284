namespace Calculator
{
    public interface Z
    {
    }

    public interface z
    {
    }
}
