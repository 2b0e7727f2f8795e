// Stand-in for the NuGet package Community.OData.Linq, which no registry here serves: translates OData $filter and
// $orderby text into System.Linq.Dynamic.Core expressions, with every literal passed as a parameter (@0, @1, ...).
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace Community.OData.Linq;

internal sealed class ODataParser
{
    private enum Kind { Identifier, Literal, LParen, RParen, Comma, Slash, End }

    private readonly record struct Token(Kind Kind, string Text, object? Value, int Position);

    // Text is Dynamic LINQ for computed nodes; a literal keeps its value until the type it meets is known.
    private sealed record Node(string Text, Type? Type, bool IsLiteral = false, object? Value = null);

    private static readonly Regex IsoDate = new(@"\G\d{4}-\d{2}-\d{2}(T\d{2}:\d{2}(:\d{2}(\.\d+)?)?(Z|[+-]\d{2}:\d{2})?)?");
    private static readonly Regex Number = new(@"\G-?\d+(\.\d+)?([eE][+-]?\d+)?[mMdDfFlL]?");

    private static readonly Dictionary<string, string> Comparisons = new(StringComparer.OrdinalIgnoreCase)
    {
        ["eq"] = "==", ["ne"] = "!=", ["gt"] = ">", ["ge"] = ">=", ["lt"] = "<", ["le"] = "<=",
    };

    private readonly string _text;
    private readonly Type _root;
    private readonly bool _ignoreCase;
    private readonly List<Token> _tokens;
    private readonly List<object> _values = [];
    private int _pos;

    public ODataParser(string text, Type root, bool ignoreCase)
    {
        _text = text;
        _root = root;
        _ignoreCase = ignoreCase;
        _tokens = Tokenize();
    }

    public (string Predicate, object[] Values) ParseFilter()
    {
        var node = ParseOr();
        Expect(Kind.End);
        return (Emit(node, typeof(bool)), _values.ToArray());
    }

    public string ParseOrderBy()
    {
        var items = new List<string>();
        do
        {
            var member = ParseMember(Expect(Kind.Identifier));
            var descending = AcceptKeyword("desc");
            if (!descending) AcceptKeyword("asc");
            items.Add(descending ? member.Text + " desc" : member.Text);
        }
        while (Accept(Kind.Comma));
        Expect(Kind.End);
        return string.Join(", ", items);
    }

    private Node ParseOr()
    {
        var left = ParseAnd();
        while (AcceptKeyword("or"))
            left = new($"({Emit(left, typeof(bool))} || {Emit(ParseAnd(), typeof(bool))})", typeof(bool));
        return left;
    }

    private Node ParseAnd()
    {
        var left = ParseComparison();
        while (AcceptKeyword("and"))
            left = new($"({Emit(left, typeof(bool))} && {Emit(ParseComparison(), typeof(bool))})", typeof(bool));
        return left;
    }

    private Node ParseComparison()
    {
        var left = ParseUnary();
        if (Current.Kind != Kind.Identifier || !Comparisons.TryGetValue(Current.Text, out var op)) return left;
        _pos++;
        var right = ParseUnary();
        // On strings Dynamic LINQ itself turns < > <= >= into String.Compare(a, b) op 0 with a constant 0, which EF Core
        // translates to a plain SQL comparison (an explicit String.Compare would get its 0 parameterized, and a CASE).
        return new($"{Emit(left, right.Type)} {op} {Emit(right, left.Type)}", typeof(bool));
    }

    private Node ParseUnary()
    {
        if (!AcceptKeyword("not")) return ParsePrimary();
        return new($"!({Emit(ParseUnary(), typeof(bool))})", typeof(bool));
    }

    private Node ParsePrimary()
    {
        var token = Current;
        switch (token.Kind)
        {
            case Kind.LParen:
                _pos++;
                var inner = ParseOr();
                Expect(Kind.RParen);
                return inner.IsLiteral ? inner : new($"({inner.Text})", inner.Type);
            case Kind.Literal:
                _pos++;
                return new("", token.Value?.GetType(), true, token.Value);
            case Kind.Identifier:
                _pos++;
                if (token.Text is "true" or "false") return new("", typeof(bool), true, token.Text == "true");
                if (token.Text == "null") return new("", null, true);
                return Current.Kind == Kind.LParen ? ParseFunction(token) : ParseMember(token);
            default:
                throw Error(token.Kind == Kind.End ? "unexpected end of expression" : $"unexpected '{token.Text}'", token.Position);
        }
    }

    private Node ParseFunction(Token name)
    {
        Expect(Kind.LParen);
        var args = new List<Node>();
        if (!Accept(Kind.RParen))
        {
            do args.Add(ParseOr());
            while (Accept(Kind.Comma));
            Expect(Kind.RParen);
        }
        // Only these eight functions are known to this stub, and any other name throws a
        // FormatException. OData also defines functions such as substring, trim and year, which
        // this switch does not handle.
        var (format, arity, type) = name.Text.ToLowerInvariant() switch
        {
            "contains" => ("{0}.Contains({1})", 2, typeof(bool)),
            "substringof" => ("{1}.Contains({0})", 2, typeof(bool)),
            "startswith" => ("{0}.StartsWith({1})", 2, typeof(bool)),
            "endswith" => ("{0}.EndsWith({1})", 2, typeof(bool)),
            "indexof" => ("{0}.IndexOf({1})", 2, typeof(int)),
            "tolower" => ("{0}.ToLower()", 1, typeof(string)),
            "toupper" => ("{0}.ToUpper()", 1, typeof(string)),
            "length" => ("{0}.Length", 1, typeof(int)),
            _ => throw Error($"unknown function '{name.Text}'", name.Position),
        };
        if (args.Count != arity) throw Error($"{name.Text}() takes {arity} argument(s), got {args.Count}", name.Position);
        return new(string.Format(format, args.Select(a => Emit(a, typeof(string))).ToArray()), type);
    }

    private Node ParseMember(Token first)
    {
        var (type, path, token) = (_root, new List<string>(), first);
        while (true)
        {
            var property = FindProperty(type, token.Text)
                ?? throw Error($"'{token.Text}' is not a property of {type.Name}", token.Position);
            path.Add(property.Name);
            type = property.PropertyType;
            if (!Accept(Kind.Slash)) return new(string.Join('.', path), type);
            token = Expect(Kind.Identifier);
        }
    }

    private PropertyInfo? FindProperty(Type type, string name)
    {
        var properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);
        return properties.FirstOrDefault(p => p.Name == name)
            ?? (_ignoreCase ? properties.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) : null);
    }

    // Turns a node into Dynamic LINQ text; a literal becomes the next @n, converted to the type it is compared with.
    private string Emit(Node node, Type? target)
    {
        if (!node.IsLiteral) return node.Text;
        if (node.Value is null) return "null";
        _values.Add(ConvertTo(node.Value, target));
        return "@" + (_values.Count - 1);
    }

    private object ConvertTo(object value, Type? target)
    {
        var type = target is null ? null : Nullable.GetUnderlyingType(target) ?? target;
        if (type is null || type == typeof(object) || type.IsInstanceOfType(value)) return value;
        try
        {
            return value switch
            {
                DateTimeOffset d when type == typeof(DateTime) => d.UtcDateTime,
                DateTime d when type == typeof(DateTimeOffset) =>
                    d.Kind == DateTimeKind.Local ? new DateTimeOffset(d) : new DateTimeOffset(d.Ticks, TimeSpan.Zero),
                string s when type == typeof(Guid) => Guid.Parse(s),
                string s when type.IsEnum => Enum.Parse(type, s, true),
                _ when type.IsEnum => Enum.ToObject(type, value),
                _ => Convert.ChangeType(value, type, CultureInfo.InvariantCulture),
            };
        }
        catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException or ArgumentException)
        {
            throw Error($"cannot convert {value} ({value.GetType().Name}) to {type.Name}", null);
        }
    }

    private Token Current => _tokens[_pos];

    private bool Accept(Kind kind)
    {
        if (Current.Kind != kind) return false;
        _pos++;
        return true;
    }

    private bool AcceptKeyword(string keyword)
    {
        if (Current.Kind != Kind.Identifier || !Current.Text.Equals(keyword, StringComparison.OrdinalIgnoreCase)) return false;
        _pos++;
        return true;
    }

    private Token Expect(Kind kind)
    {
        var token = Current;
        if (token.Kind != kind)
            throw Error($"expected {kind} but found {(token.Kind == Kind.End ? "end of expression" : $"'{token.Text}'")}", token.Position);
        _pos++;
        return token;
    }

    /// <summary>
    /// Every syntax, name and conversion error here becomes a FormatException. The real package
    /// parses with the Microsoft.OData library, which reports such errors with its own
    /// ODataException.
    /// </summary>
    private FormatException Error(string message, int? position) =>
        new($"Invalid OData expression '{_text}'{(position is null ? "" : $" at position {position}")}: {message}.");

    private List<Token> Tokenize()
    {
        var tokens = new List<Token>();
        var s = _text;
        for (int i = 0; i < s.Length;)
        {
            char c = s[i];
            int start = i;
            Match m;
            if (char.IsWhiteSpace(c))
                i++;
            else if (c is '(' or ')' or ',' or '/')
                tokens.Add(new(c switch { '(' => Kind.LParen, ')' => Kind.RParen, ',' => Kind.Comma, _ => Kind.Slash }, c.ToString(), null, i++));
            else if (c == '\'')
            {
                var value = ReadString(ref i);
                tokens.Add(new(Kind.Literal, s[start..i], value, start));
            }
            else if ((m = IsoDate.Match(s, i)).Success)
            {
                i += m.Length;
                tokens.Add(new(Kind.Literal, m.Value, m.Groups[4].Success ? ParseDateTimeOffset(m.Value, start) : ParseDateTime(m.Value, start), start));
            }
            else if ((c == '-' || char.IsDigit(c)) && (m = Number.Match(s, i)).Success)
            {
                i += m.Length;
                tokens.Add(new(Kind.Literal, m.Value, ParseNumber(m.Value, start), start));
            }
            else if (char.IsLetter(c) || c == '_')
            {
                while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_')) i++;
                var word = s[start..i];
                if (i < s.Length && s[i] == '\'')
                {
                    var raw = ReadString(ref i);
                    object value = word.ToLowerInvariant() switch
                    {
                        "datetime" => ParseDateTime(raw, start),
                        "datetimeoffset" => ParseDateTimeOffset(raw, start),
                        "guid" => Guid.TryParse(raw, out var g) ? g : throw Error($"invalid guid '{raw}'", start),
                        _ => throw Error($"unknown literal prefix '{word}'", start),
                    };
                    tokens.Add(new(Kind.Literal, s[start..i], value, start));
                }
                else tokens.Add(new(Kind.Identifier, word, null, start));
            }
            else throw Error($"unexpected character '{c}'", i);
        }
        tokens.Add(new(Kind.End, "", null, s.Length));
        return tokens;
    }

    // Reads a quoted string starting at s[i] == '\'', where '' stands for one quote; leaves i after the closing quote.
    private string ReadString(ref int i)
    {
        var (s, start, sb) = (_text, i++, new StringBuilder());
        while (true)
        {
            if (i >= s.Length) throw Error("unterminated string literal", start);
            if (s[i] == '\'')
            {
                if (i + 1 < s.Length && s[i + 1] == '\'') { sb.Append('\''); i += 2; continue; }
                i++;
                return sb.ToString();
            }
            sb.Append(s[i++]);
        }
    }

    private object ParseNumber(string text, int position)
    {
        var suffix = char.ToLowerInvariant(text[^1]);
        var digits = char.IsLetter(suffix) ? text[..^1] : text;
        var ci = CultureInfo.InvariantCulture;
        try
        {
            return suffix switch
            {
                'm' => decimal.Parse(digits, NumberStyles.Float, ci),
                'd' => double.Parse(digits, ci),
                'f' => float.Parse(digits, ci),
                'l' => long.Parse(digits, ci),
                _ when digits.Contains('e') || digits.Contains('E') => double.Parse(digits, ci),
                _ when digits.Contains('.') => decimal.Parse(digits, ci),
                _ => int.TryParse(digits, ci, out var n) ? n : long.Parse(digits, ci),
            };
        }
        catch (Exception e) when (e is FormatException or OverflowException)
        {
            throw Error($"invalid number '{text}'", position);
        }
    }

    private DateTime ParseDateTime(string text, int position) =>
        DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var d)
            ? d : throw Error($"invalid datetime '{text}'", position);

    private DateTimeOffset ParseDateTimeOffset(string text, int position) =>
        DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d)
            ? d : throw Error($"invalid datetimeoffset '{text}'", position);
}
