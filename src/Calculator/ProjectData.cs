namespace Calculator
{
    public class ProjectData
    {
    }
}
