/*
 * Masks file names whose extension is in a fixed list of CAD, exchange and text formats, keeping
 * the extension and any quotes. A single compiled, case-insensitive regex matches either a quoted
 * run or an unquoted non-whitespace run ending in a listed extension.
 */
using System.Text.RegularExpressions;

namespace Welletec.SysDiagnostic.Sender.Service.Impls;

internal class ProprietaryFileAnonymizer : IAnonymizer
{
	private static readonly string _proprietaryFileTypes =
		"cdw|frw|kdw|spw|a3d|t3d|m3d|cdt|frt|kdt|spt|a3t|t3t|m3t|dwg|dxf|" +
		"igs|iges|rtf|txt|sat|jt|x_t|x_b|xmt_txt|xmt_bin|xmp_txt|xmp_bin|" +
		"stp|step|stl|obj|c3d|prt|asm|sldprt|sldasm|ipt|iam|CATPart|CATProduct|" +
		"3dxml|par|psm";

	private static readonly string _quoteGroup = @"(?<quote>['""]+)?";
	private static readonly string _conditionalGroup = @"(?(quote).*?|[\S]+)";
	private static readonly string _filesGroup = $@"\.({_proprietaryFileTypes})";
	private static readonly string _endOfPathGroup = @"(?(quote)['""]|\b)";

	private static Regex _filePathRegex = new(
		$"{_quoteGroup}{_conditionalGroup}{_filesGroup}{_endOfPathGroup}",
		RegexOptions.IgnoreCase | RegexOptions.Compiled);

	/// <summary>
	/// Each match becomes five asterisks, a dot and the extension as written, wrapped in the
	/// captured quotes, so C:\work\part.dwg becomes *****.dwg.
	/// </summary>
	public string Sanitize(string value) =>
		string.IsNullOrEmpty(value)
			? value
			: _filePathRegex.Replace(value, match =>
				$"{match.Groups["quote"].Value}{new string('*', 5)}.{match.Groups[1].Value}{match.Groups["quote"].Value}");
}
