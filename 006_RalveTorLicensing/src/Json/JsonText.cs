/*
 * A small JSON parser and writer, used here for signed leases, lease payloads and Guard messages.
 * ParseObject runs a recursive-descent Reader over one string with a single cursor; each read
 * method leaves the cursor just past what it consumed. Every syntax error is raised as
 * FormatException and turned into null at the top. Objects become JsonObject, arrays become
 * List<object>, integers become long, and other numbers become double. Write walks the same shapes
 * back to text, escaping strings and writing JsonObject members in the order of its Names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace RalveTor.Licensing.Json
{
    /// <summary>
    /// Small strict JSON reader and writer. Malformed input yields null
    /// instead of an exception.
    /// </summary>
    internal static class JsonText
    {
        /// <summary>
        /// Bounds recursion: the root value is at depth 0, and each nested object or array adds
        /// one. A value more than 32 levels deep fails the parse instead of growing the call stack
        /// further.
        /// </summary>
        private const int MaxDepth = 32;

        /// <summary>
        /// Returns null for null or empty text, a syntax error, trailing non-whitespace, or a root
        /// that is not an object (such as an array or a number).
        /// </summary>
        public static JsonObject ParseObject(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }

            try
            {
                var reader = new Reader(text);
                reader.SkipWhitespace();

                object value = reader.ReadValue(0);
                reader.SkipWhitespace();

                // Requiring AtEnd rejects input such as "{} x", even though a complete object was
                // read first.
                return reader.AtEnd ? value as JsonObject : null;
            }
            catch (FormatException)
            {
                return null;
            }
        }

        /// <summary>
        /// Produces compact text with no whitespace between tokens.
        /// </summary>
        public static string Write(JsonObject value)
        {
            var builder = new StringBuilder();
            WriteValue(builder, value);
            return builder.ToString();
        }

        private sealed class Reader
        {
            private readonly string _text;
            private int _position;

            public Reader(string text)
            {
                _text = text;
                _position = 0;
            }

            public bool AtEnd
            {
                get
                {
                    return _position >= _text.Length;
                }
            }

            /// <summary>
            /// Only the four JSON whitespace characters are skipped; any other space character
            /// stops the scan and then fails as an unexpected token.
            /// </summary>
            public void SkipWhitespace()
            {
                while (_position < _text.Length)
                {
                    char character = _text[_position];
                    if (character != ' ' && character != '\t' && character != '\r' && character != '\n')
                    {
                        break;
                    }

                    _position++;
                }
            }

            public object ReadValue(int depth)
            {
                if (depth > MaxDepth || AtEnd)
                {
                    throw new FormatException();
                }

                // The first character picks the value type. Anything else goes to ReadNumber,
                // which throws when no number characters follow, so a stray token such as ']'
                // fails there.
                switch (_text[_position])
                {
                    case '{':
                        return ReadObject(depth);
                    case '[':
                        return ReadArray(depth);
                    case '"':
                        return ReadString();
                    case 't':
                        // ReadLiteral checks the whole word, so something like "trux" fails
                        // instead of reading as true.
                        ReadLiteral("true");
                        return true;
                    case 'f':
                        ReadLiteral("false");
                        return false;
                    case 'n':
                        ReadLiteral("null");
                        return null;
                    default:
                        return ReadNumber();
                }
            }

            private JsonObject ReadObject(int depth)
            {
                var result = new JsonObject();
                // Steps past '{'. The empty object is handled before the loop because the loop
                // requires a member first.
                _position++;
                SkipWhitespace();

                if (Peek() == '}')
                {
                    _position++;
                    return result;
                }

                while (true)
                {
                    SkipWhitespace();
                    // Names must be quoted strings, which also rejects a trailing comma such as
                    // {"a":1,}.
                    if (Peek() != '"')
                    {
                        throw new FormatException();
                    }

                    string name = ReadString();
                    SkipWhitespace();
                    Expect(':');
                    SkipWhitespace();
                    // Stores through JsonObject.Set, so a repeated name behaves however Set
                    // handles it.
                    result.Set(name, ReadValue(depth + 1));
                    SkipWhitespace();

                    // The separator is consumed before it is checked: '}' ends the object, ','
                    // continues, and anything else throws, as does end of text via Peek.
                    char separator = Peek();
                    _position++;
                    if (separator == '}')
                    {
                        return result;
                    }

                    if (separator != ',')
                    {
                        throw new FormatException();
                    }
                }
            }

            private List<object> ReadArray(int depth)
            {
                var result = new List<object>();
                _position++;
                SkipWhitespace();

                if (Peek() == ']')
                {
                    _position++;
                    return result;
                }

                while (true)
                {
                    SkipWhitespace();
                    // A trailing comma, as in [1,], reaches ReadValue with ']' and fails in
                    // ReadNumber.
                    result.Add(ReadValue(depth + 1));
                    SkipWhitespace();

                    char separator = Peek();
                    _position++;
                    if (separator == ']')
                    {
                        return result;
                    }

                    if (separator != ',')
                    {
                        throw new FormatException();
                    }
                }
            }

            private string ReadString()
            {
                var result = new StringBuilder();
                // Skips the opening quote; the loop ends just after the closing quote, which is
                // not part of the result.
                _position++;

                while (true)
                {
                    if (AtEnd)
                    {
                        throw new FormatException();
                    }

                    char character = _text[_position++];
                    if (character == '"')
                    {
                        return result.ToString();
                    }

                    // Raw control characters below U+0020 must be escaped inside a string, so they
                    // are rejected here.
                    if (character < 0x20)
                    {
                        throw new FormatException();
                    }

                    if (character != '\\')
                    {
                        result.Append(character);
                        continue;
                    }

                    if (AtEnd)
                    {
                        throw new FormatException();
                    }

                    char escape = _text[_position++];
                    switch (escape)
                    {
                        case '"':
                        case '/':
                        case '\\':
                            result.Append(escape);
                            break;
                        case 'b':
                            result.Append('\b');
                            break;
                        case 'f':
                            result.Append('\f');
                            break;
                        case 'n':
                            result.Append('\n');
                            break;
                        case 'r':
                            result.Append('\r');
                            break;
                        case 't':
                            result.Append('\t');
                            break;
                        case 'u':
                            int code;
                            if (_position + 4 > _text.Length
                                || !int.TryParse(_text.Substring(_position, 4),
                                    NumberStyles.AllowHexSpecifier,
                                    CultureInfo.InvariantCulture,
                                    out code))
                            {
                                throw new FormatException();
                            }

                            result.Append((char)code);
                            _position += 4;
                            break;
                        default:
                            throw new FormatException();
                    }
                }
            }

            /// <summary>
            /// Collects the run of digits, signs, dots and exponent letters, then tries long before
            /// double. "42" gives long 42 and "1.5" gives double 1.5. "1e3" fails as long and gives
            /// double 1000, and a 20-digit integer too large for long becomes a double.
            /// </summary>
            private object ReadNumber()
            {
                int start = _position;
                while (_position < _text.Length)
                {
                    char character = _text[_position];
                    if ((character >= '0' && character <= '9') || character == '-'
                        || character == '+' || character == '.'
                        || character == 'e' || character == 'E')
                    {
                        _position++;
                        continue;
                    }

                    break;
                }

                string text = _text.Substring(start, _position - start);
                long whole;
                if (long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out whole))
                {
                    return whole;
                }

                double fraction;
                if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out fraction))
                {
                    return fraction;
                }

                // An empty run, or one neither parser accepts such as "1-2", is a syntax error.
                throw new FormatException();
            }

            /// <summary>
            /// Compares the next characters against the literal ordinally, and moves past them only
            /// on a match.
            /// </summary>
            private void ReadLiteral(string literal)
            {
                if (string.CompareOrdinal(_text, _position, literal, 0, literal.Length) != 0)
                {
                    throw new FormatException();
                }

                _position += literal.Length;
            }

            /// <summary>
            /// Peek and Expect throw at end of text, so truncated input surfaces as
            /// FormatException.
            /// </summary>
            private char Peek()
            {
                if (AtEnd)
                {
                    throw new FormatException();
                }

                return _text[_position];
            }

            private void Expect(char expected)
            {
                if (Peek() != expected)
                {
                    throw new FormatException();
                }

                _position++;
            }
        }

        private static void WriteValue(StringBuilder builder, object value)
        {
            // Dispatches on the runtime type. long, int and double are written with the invariant
            // culture, so the decimal separator is always a dot.
            if (value == null)
            {
                builder.Append("null");
            }
            else if (value is string)
            {
                WriteString(builder, (string)value);
            }
            else if (value is bool)
            {
                builder.Append((bool)value ? "true" : "false");
            }
            else if (value is long)
            {
                builder.Append(((long)value).ToString(CultureInfo.InvariantCulture));
            }
            else if (value is int)
            {
                builder.Append(((int)value).ToString(CultureInfo.InvariantCulture));
            }
            else if (value is double)
            {
                // The "R" format keeps enough digits that reading the text back gives the same
                // double.
                builder.Append(((double)value).ToString("R", CultureInfo.InvariantCulture));
            }
            else if (value is JsonObject)
            {
                var item = (JsonObject)value;
                builder.Append('{');
                // Members are written in the order of Names, with each value fetched through Get.
                for (int index = 0; index < item.Names.Count; index++)
                {
                    if (index > 0)
                    {
                        builder.Append(',');
                    }

                    WriteString(builder, item.Names[index]);
                    builder.Append(':');
                    WriteValue(builder, item.Get(item.Names[index]));
                }
                builder.Append('}');
            }
            else if (value is IEnumerable<string>)
            {
                WriteArray(builder, ((IEnumerable<string>)value).Cast<object>());
            }
            else if (value is IEnumerable<JsonObject>)
            {
                WriteArray(builder, ((IEnumerable<JsonObject>)value).Cast<object>());
            }
            else if (value is IEnumerable<object>)
            {
                // Any sequence of reference types matches here. A sequence of value types such as
                // List<long> is not an IEnumerable<object>, so it reaches the exception below.
                WriteArray(builder, ((IEnumerable<object>)value));
            }
            else
            {
                // Any other type, such as a DateTime or a decimal, throws ArgumentException;
                // callers convert first, as ApiTime.ToText does for times.
                throw new ArgumentException("unsupported " + value.GetType().FullName);
            }
        }

        private static void WriteArray(StringBuilder builder, IEnumerable<object> items)
        {
            builder.Append('[');
            bool first = true;
            foreach (object item in items)
            {
                if (!first)
                {
                    builder.Append(',');
                }

                first = false;
                WriteValue(builder, item);
            }
            builder.Append(']');
        }

        private static void WriteString(StringBuilder builder, string text)
        {
            builder.Append('"');
            foreach (char character in text)
            {
                switch (character)
                {
                    case '"':
                        builder.Append("\\\"");
                        break;
                    case '\\':
                        builder.Append("\\\\");
                        break;
                    case '\n':
                        builder.Append("\\n");
                        break;
                    case '\r':
                        builder.Append("\\r");
                        break;
                    case '\t':
                        builder.Append("\\t");
                        break;
                    case '\b':
                    case '\f':
                        builder.Append("\\u");
                        builder.Append(((int)character).ToString("x4", CultureInfo.InvariantCulture));
                        break;
                    default:
                        if (character < 0x20)
                        {
                            builder.Append("\\u");
                            builder.Append(((int)character).ToString("x4", CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            builder.Append(character);
                        }
                        break;
                }
            }
            builder.Append('"');
        }
    }
}
