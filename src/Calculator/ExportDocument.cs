namespace Calculator
{
    public class ExportDocument
    {
    }
}
