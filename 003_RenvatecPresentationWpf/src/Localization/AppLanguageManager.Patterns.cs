/*
 * Supplies the source-generated regex that T uses to decide whether text contains Chinese.
 */
using System.Text.RegularExpressions;

namespace Renvatec.Presentation.Wpf.Localization;

public static partial class AppLanguageManager
{
    [GeneratedRegex("[\\u3400-\\u9fff]")]
    private static partial Regex ChineseText();
}
