// Stand-in for the Prometheus text-format parser library, which NuGet does not serve:
// parses one line of the text exposition format, as MetricProcessor calls it.
using System.Globalization;
using System.Text;

namespace Fennel.CSharp;

public interface ILine
{
    bool IsMetric { get; }
}

/// <summary>
/// A sample line: <c>name{label="value",...} value [timestamp_ms]</c>.
/// </summary>
public class Metric : ILine
{
    public bool IsMetric => true;
    public string MetricName { get; init; } = "";
    public IReadOnlyDictionary<string, string> Labels { get; init; } = new Dictionary<string, string>();
    public double? MetricValue { get; init; }
    public DateTimeOffset? Timestamp { get; init; }
}

/// <summary>
/// A blank line, or a HELP, TYPE or comment line.
/// </summary>
internal sealed class OtherLine : ILine
{
    public bool IsMetric => false;
}

public static class Prometheus
{
    /// <summary>
    /// Parses one line; throws <see cref="FormatException"/> when a sample line is malformed.
    /// </summary>
    public static ILine ParseLine(string line)
    {
        var text = line.Trim();
        if (text.Length == 0 || text[0] == '#') return new OtherLine();

        var pos = 0;
        var name = ReadName(text, ref pos);
        var labels = new Dictionary<string, string>();
        if (pos < text.Length && text[pos] == '{')
        {
            pos++;
            while (SkipSpaces(text, ref pos) != '}')
            {
                var labelName = ReadName(text, ref pos);
                if (SkipSpaces(text, ref pos) != '=') throw Malformed(text);
                pos++;
                if (SkipSpaces(text, ref pos) != '"') throw Malformed(text);
                pos++;
                labels[labelName] = ReadQuoted(text, ref pos);
                var next = SkipSpaces(text, ref pos);
                if (next == ',') pos++;
                else if (next != '}') throw Malformed(text);
            }
            pos++;
        }

        if (pos >= text.Length || !char.IsWhiteSpace(text[pos])) throw Malformed(text);
        var fields = text[pos..].Split(new[] {' ', '\t'}, StringSplitOptions.RemoveEmptyEntries);
        if (fields.Length > 2) throw Malformed(text);

        return new Metric
        {
            MetricName = name,
            Labels = labels,
            MetricValue = ParseValue(fields[0]),
            Timestamp = fields.Length == 2
                ? DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(fields[1], CultureInfo.InvariantCulture))
                : null
        };
    }

    private static double ParseValue(string value) => value switch
    {
        "NaN" => double.NaN,
        "+Inf" => double.PositiveInfinity,
        "-Inf" => double.NegativeInfinity,
        _ => double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture)
    };

    private static string ReadName(string text, ref int pos)
    {
        var start = pos;
        while (pos < text.Length && (char.IsAsciiLetter(text[pos]) || text[pos] is '_' or ':' ||
                                     pos > start && char.IsAsciiDigit(text[pos])))
            pos++;
        if (pos == start) throw Malformed(text);
        return text[start..pos];
    }

    /// <summary>
    /// Reads a label value after its opening quote, unescaping <c>\"</c>, <c>\\</c> and <c>\n</c>.
    /// </summary>
    private static string ReadQuoted(string text, ref int pos)
    {
        var value = new StringBuilder();
        while (pos < text.Length)
        {
            var c = text[pos++];
            if (c == '"') return value.ToString();
            if (c == '\\' && pos < text.Length)
            {
                c = text[pos++];
                if (c == 'n') c = '\n';
            }
            value.Append(c);
        }
        throw Malformed(text);
    }

    /// <summary>
    /// Moves past spaces and returns the character there, or '\0' at the end of the line.
    /// </summary>
    private static char SkipSpaces(string text, ref int pos)
    {
        while (pos < text.Length && char.IsWhiteSpace(text[pos])) pos++;
        return pos < text.Length ? text[pos] : '\0';
    }

    private static FormatException Malformed(string text) => new($"Malformed metric line: {text}");
}
