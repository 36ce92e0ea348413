// Replacement for the imagery platform, which can't be had here: the CQL filters its WFS takes
// (= and < comparisons, IN lists, BBOX and INTERSECTS with a POINT, joined by AND).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace ImageryPlatform
{
    /// <summary>
    /// Turns a CQL filter into a test on a GeoJSON feature of one layer. Throws
    /// <see cref="PlatformException"/> (400) for text it can't read or a geometry attribute the
    /// layer doesn't have.
    /// </summary>
    internal sealed class Cql
    {
        /// <summary>
        /// The constructor splits the filter into tokens once, and the parser then reads them by
        /// recursive descent, with _position as the cursor into _tokens. Each term becomes a
        /// closure, and ParseAnd chains these closures with &amp;&amp;. Parse throws if any tokens
        /// are left over. BBOX and INTERSECTS turn their numbers into a shape through _layer while
        /// the filter is parsed, so the test that is returned only looks up each feature's shape
        /// and properties.
        /// </summary>
        private readonly List<string> _tokens;
        private readonly WfsLayer _layer;
        private int _position;

        private Cql(string text, WfsLayer layer)
        {
            _tokens = Tokenize(text);
            _layer = layer;
        }

        /// <summary>Parses the filter text for the given layer.</summary>
        public static Func<JObject, bool> Parse(string text, WfsLayer layer)
        {
            var parser = new Cql(text, layer);
            Func<JObject, bool> test = parser.ParseAnd();
            if (parser._position != parser._tokens.Count)
                throw Invalid("unexpected '" + parser._tokens[parser._position] + "'");
            return test;
        }

        private Func<JObject, bool> ParseAnd()
        {
            Func<JObject, bool> left = ParseTerm();
            while (PeekWord("AND"))
            {
                _position++;
                Func<JObject, bool> first = left;
                Func<JObject, bool> second = ParseTerm();
                left = feature => first(feature) && second(feature);
            }
            return left;
        }

        private Func<JObject, bool> ParseTerm()
        {
            string name = Next();
            if (!IsName(name))
                throw Invalid("a property name was expected, not '" + name + "'");

            if (name.Equals("BBOX", StringComparison.OrdinalIgnoreCase))
                return ParseBbox();
            if (name.Equals("INTERSECTS", StringComparison.OrdinalIgnoreCase))
                return ParseIntersects();

            if (PeekWord("IN"))
            {
                _position++;
                Expect("(");
                var values = new List<JValue> { ParseLiteral() };
                while (Peek() == ",")
                {
                    _position++;
                    values.Add(ParseLiteral());
                }
                Expect(")");
                return feature => values.Any(value => Compare(feature, name, "=", value));
            }

            string op = Next();
            if (op != "=" && op != "<")
                throw Invalid("a comparison was expected after '" + name + "'");
            JValue literal = ParseLiteral();
            return feature => Compare(feature, name, op, literal);
        }

        /// <summary>
        /// BBOX(geometry, a, b, c, d): in EPSG:4326 the box is written latitude first
        /// (minLat, minLon, maxLat, maxLon), in other systems x first.
        /// </summary>
        private Func<JObject, bool> ParseBbox()
        {
            Expect("(");
            ExpectGeometryName();
            var numbers = new double[4];
            for (int i = 0; i < 4; i++)
            {
                Expect(",");
                numbers[i] = ParseNumber();
            }
            Expect(")");
            List<List<double[][]>> box = _layer.BoxFromRequest(numbers);
            return feature => Geometry.Intersects(_layer.ShapeOf(feature), box);
        }

        /// <summary>INTERSECTS(geometry, POINT(x y)), the point in the layer's system.</summary>
        private Func<JObject, bool> ParseIntersects()
        {
            Expect("(");
            ExpectGeometryName();
            Expect(",");
            string kind = Next();
            if (!kind.Equals("POINT", StringComparison.OrdinalIgnoreCase))
                throw Invalid("only POINT geometries are understood, not '" + kind + "'");
            Expect("(");
            double x = ParseNumber();
            double y = ParseNumber();
            Expect(")");
            Expect(")");
            List<List<double[][]>> point = Geometry.Point(x, y);
            return feature => Geometry.Intersects(_layer.ShapeOf(feature), point);
        }

        private void ExpectGeometryName()
        {
            string name = Next();
            if (name != _layer.GeometryName)
                throw Invalid("'" + name + "' is not the geometry attribute of " + _layer.Name + " (" + _layer.GeometryName + ")");
        }

        /// <summary>
        /// Numbers compare as numbers, text as ordinal text; a missing or null property matches
        /// nothing.
        /// </summary>
        private static bool Compare(JObject feature, string name, string op, JValue literal)
        {
            if (!(feature["properties"]?[name] is JValue value) || value.Type == JTokenType.Null)
                return false;

            int order;
            if (literal.Type == JTokenType.Float || literal.Type == JTokenType.Integer)
            {
                if (!double.TryParse(Convert.ToString(value.Value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
                    return false;
                order = number.CompareTo((double)literal);
            }
            else
            {
                order = string.CompareOrdinal(Convert.ToString(value.Value, CultureInfo.InvariantCulture), (string)literal);
            }

            return op == "=" ? order == 0 : order < 0;
        }

        private JValue ParseLiteral()
        {
            string token = Next();
            if (token.StartsWith("'"))
                return new JValue(token.Substring(1, token.Length - 2).Replace("''", "'"));
            if (double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
                return new JValue(number);
            throw Invalid("a quoted text or a number was expected, not '" + token + "'");
        }

        private double ParseNumber()
        {
            string token = Next();
            if (!double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
                throw Invalid("a number was expected, not '" + token + "'");
            return number;
        }

        private void Expect(string symbol)
        {
            string token = Next();
            if (token != symbol)
                throw Invalid("'" + symbol + "' was expected, not '" + token + "'");
        }

        private string Peek()
        {
            return _position < _tokens.Count ? _tokens[_position] : null;
        }

        private bool PeekWord(string word)
        {
            return string.Equals(Peek(), word, StringComparison.OrdinalIgnoreCase);
        }

        private string Next()
        {
            if (_position >= _tokens.Count)
                throw Invalid("the filter ends too soon");
            return _tokens[_position++];
        }

        private static bool IsName(string token)
        {
            return char.IsLetter(token[0]) || token[0] == '_';
        }

        /// <summary>
        /// Splits into names (letters, digits, '_', ':', '.'), numbers, quoted texts (with ''
        /// for a quote, kept with their quotes) and the symbols ( ) , = &lt;.
        /// </summary>
        private static List<string> Tokenize(string text)
        {
            var tokens = new List<string>();
            int i = 0;
            while (i < text.Length)
            {
                char c = text[i];
                if (char.IsWhiteSpace(c))
                {
                    i++;
                }
                else if (c == '\'')
                {
                    var literal = new StringBuilder("'");
                    i++;
                    while (true)
                    {
                        if (i >= text.Length)
                            throw Invalid("a quoted text is not closed");
                        if (text[i] == '\'' && i + 1 < text.Length && text[i + 1] == '\'')
                        {
                            literal.Append("''");
                            i += 2;
                        }
                        else if (text[i] == '\'')
                        {
                            i++;
                            break;
                        }
                        else
                        {
                            literal.Append(text[i++]);
                        }
                    }
                    tokens.Add(literal.Append('\'').ToString());
                }
                else if (char.IsLetterOrDigit(c) || c == '_' || c == '-' || c == '+' || c == '.')
                {
                    int start = i++;
                    while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_' || text[i] == ':' || text[i] == '.'))
                        i++;
                    tokens.Add(text.Substring(start, i - start));
                }
                else if ("(),=<".IndexOf(c) >= 0)
                {
                    tokens.Add(c.ToString());
                    i++;
                }
                else
                {
                    throw Invalid("unexpected character '" + c + "'");
                }
            }
            return tokens;
        }

        private static PlatformException Invalid(string message)
        {
            return new PlatformException(400, "Could not parse CQL filter: " + message);
        }
    }
}
