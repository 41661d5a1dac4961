/*
 * Joins the four arguments between localized separators, placing fourth before third, then appends
 * the current local time in a localized format.
 */
using System;
using ZensaRen.Ui;
namespace Licensing;

internal static class LogLineFormatter
{
	public static string Format(string first, string second, string third, string fourth)
	{
		return Localization.Strings.EL() + first + Localization.Strings.El() + second + Localization.Strings.EM() + fourth + Localization.Strings.Em() + third + Localization.Strings.EN() + DateTime.Now.ToString(Localization.Strings.En());
	}
}
