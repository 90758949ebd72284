namespace Calculator
{
    public class ChannelRecord
    {
    }
}
