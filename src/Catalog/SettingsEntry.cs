/*
 * Holds a SampleResult source together with description and key strings.
 */
namespace Catalog;

internal sealed class SettingsEntry
{
	public SampleResult Source;

	public string Description = Resources.Strings.pw();

	public string Key = Resources.Strings.pw();
}
