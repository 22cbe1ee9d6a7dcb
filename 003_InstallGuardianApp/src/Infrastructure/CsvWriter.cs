/*
 * Writes semicolon-separated CSV files as a header line followed by one line per row, passing each
 * cell through Escape. Escape neutralises formula-like leading characters and quotes cells that
 * contain the separator, quotes or line breaks.
 */
using System.IO;
using System.Text;

namespace InstallGuardian.App.Infrastructure;

public static class CsvWriter
{
    private const char Separator = ';';

    public static void Write(string path, IReadOnlyList<string> headers, IEnumerable<IReadOnlyList<string>> rows)
    {
        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        // Overwrites any existing file, and the encoding writes a UTF-8 byte order mark so
        // spreadsheet programs can detect the encoding.
        using var writer = new StreamWriter(stream, new UTF8Encoding(true));
        writer.NewLine = "\r\n";
        writer.WriteLine(string.Join(Separator, headers.Select(Escape)));
        foreach (var row in rows)
        {
            writer.WriteLine(string.Join(Separator, row.Select(Escape)));
        }
    }

    // Spreadsheet programs interpret a leading '=', '+', '-' or '@' as a formula,
    // which could turn a file name into something dangerous when opened in Excel.
    private static readonly char[] FormulaTriggers = { '=', '+', '-', '@', '\t', '\r' };

    public static string Escape(string value)
    {
        var text = value ?? string.Empty;
        // Prefixing happens before quoting: =A1 becomes '=A1, while -1;2 is first prefixed and
        // then wrapped in quotes as a whole, with inner quotes doubled.
        if (text.Length > 0 && Array.IndexOf(FormulaTriggers, text[0]) >= 0)
        {
            text = "'" + text;
        }

        if (text.IndexOfAny(new[] { Separator, '"', '\r', '\n' }) < 0)
        {
            return text;
        }

        return "\"" + text.Replace("\"", "\"\"") + "\"";
    }
}
