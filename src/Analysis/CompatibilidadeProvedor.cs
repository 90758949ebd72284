namespace Analysis
{
}
