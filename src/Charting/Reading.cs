/*
 * Plain data holders whose string fields take their defaults from Resources.Strings; Reading
 * formats numbers with its Suffix, and Record2 shows as its DisplayText.
 */
using System.Globalization;

namespace Charting;

internal sealed class Reading
{
	public double Magnitude;

	public string FormatValue(double value)
	{
		// Uses the invariant culture, so the decimal separator never follows the user's locale;
		// Suffix is read at call time.
		return value.ToString(Resources.Strings.Kq(), CultureInfo.InvariantCulture) + Resources.Strings.es() + Suffix;
	}

	public string Label = Resources.Strings.BTF();

	public string Unit = Resources.Strings.bCN();

	public string Suffix = Resources.Strings.md();

	public string Tag = Resources.Strings.bby();

	public string Caption = Resources.Strings.BTF();

	public double[] Samples = new double[0];
}

internal sealed class Record2
{
	public int Score;

	public override string ToString()
	{
		return DisplayText;
	}

	public string DisplayText = Resources.Strings.q();

	public string Code = Resources.Strings.BTc();

	public string Notes = Resources.Strings.q();

	public string Owner = Resources.Strings.q();

	public int Limit = 30;
}
