namespace Catalog
{
    public class SampleResult
    {
    }
}
