/*
 * A small JSON reader for the official replies. ParseDocument checks the whole text as one value
 * and returns a span over it; spans are then read lazily with TryGetMember, GetArrayItems and
 * Slice, which always hand back the exact source text (strings keep their quotes, so callers
 * decode them with CnipaFeeMapper.DecodeString). Any text that is not JSON throws
 * FormatException, which every caller treats as a changed or broken reply.
 */
using System;
using System.Collections.Generic;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        public sealed partial class CnipaClient
        {
            /// <summary>
            /// A value inside the scanned text. Kind is '{' object, '[' array, '"' string,
            /// 'n' number, 't' true, 'f' false, 'N' null; default(JsonSpan) has Kind '\0'.
            /// </summary>
            public struct JsonSpan
            {
                /// <summary>
                /// Index in the scanned text of the value's first character, with its opening quote
                /// or bracket included.
                /// </summary>
                public readonly int Start;
                /// <summary>
                /// Number of characters through the closing quote or bracket, so Start + Length
                /// points just past the value; the string "ab" gives a Length of 4.
                /// </summary>
                public readonly int Length;
                public readonly char Kind;
                internal JsonSpan(int start, int length, char kind) { Start = start; Length = length; Kind = kind; }
            }

            /// <summary>
            /// Spans are plain indexes into this scanner's text. They only make sense when passed
            /// back to the same instance that produced them, because every member method re-reads
            /// that text.
            /// </summary>
            public sealed class JsonScanner
            {
                // Nesting deeper than this is refused instead of risking the stack.
                private const int MaxDepth = 256;
                private readonly string text;

                /// <summary>
                /// A null text becomes empty, which ParseDocument then rejects because no value
                /// starts at position 0.
                /// </summary>
                public JsonScanner(string text) { this.text = text ?? ""; }

                /// <summary>Parses the whole text as exactly one JSON value; anything else throws FormatException.</summary>
                public JsonSpan ParseDocument()
                {
                    int position = SkipSpace(0);
                    JsonSpan value = ParseValue(ref position, 0);
                    // Whitespace after the value is allowed, but any other remaining character
                    // throws, so "{} x" fails while "{} \n" passes.
                    if (SkipSpace(position) != text.Length) throw new FormatException("JSON 文本后有多余内容");
                    return value;
                }

                /// <summary>
                /// Finds a member of an object span. A non-object span simply has no members. When
                /// a key repeats, the last one wins, as in the browser's own JSON.parse.
                /// </summary>
                public bool TryGetMember(JsonSpan obj, string key, out JsonSpan value)
                {
                    value = default(JsonSpan);
                    if (obj.Kind != '{' || key == null) return false;
                    bool found = false;
                    // The object was already checked by ParseDocument, so this walk re-parses each
                    // member only to step past it. It reads every member instead of stopping at
                    // the first match, which is how a repeated key ends with its last value.
                    int position = SkipSpace(obj.Start + 1);
                    if (Peek(position) == '}') return false;
                    while (true)
                    {
                        JsonSpan name = ParseString(ref position);
                        position = SkipSpace(position);
                        Expect(ref position, ':');
                        position = SkipSpace(position);
                        // Member values start again at depth 1, so the nesting limit here is
                        // counted from the member rather than from the document root.
                        JsonSpan member = ParseValue(ref position, 1);
                        if (KeyEquals(name, key)) { value = member; found = true; }
                        position = SkipSpace(position);
                        // At the end of the text Peek gives '\0', which is neither '}' nor ',' and
                        // so throws instead of reading past the end.
                        char next = Peek(position++);
                        if (next == '}') return found;
                        if (next != ',') throw new FormatException("JSON 对象格式错误");
                        position = SkipSpace(position);
                    }
                }

                /// <summary>Returns each element's exact text, in order. A non-array span throws FormatException.</summary>
                public IList<string> GetArrayItems(JsonSpan array)
                {
                    if (array.Kind != '[') throw new FormatException("JSON 值不是数组");
                    var items = new List<string>();
                    int position = SkipSpace(array.Start + 1);
                    if (Peek(position) == ']') return items;
                    while (true)
                    {
                        // Each element is sliced raw, so [1, "a"] yields the texts 1 and "a" with
                        // its quotes, and a nested object stays as its full braces text.
                        items.Add(Slice(ParseValue(ref position, 1)));
                        position = SkipSpace(position);
                        char next = Peek(position++);
                        if (next == ']') return items;
                        if (next != ',') throw new FormatException("JSON 数组格式错误");
                        position = SkipSpace(position);
                    }
                }

                /// <summary>The exact source text of a span.</summary>
                public string Slice(JsonSpan span)
                {
                    // default(JsonSpan) passes this check with Start 0 and Length 0 and yields an
                    // empty string.
                    if (span.Start < 0 || span.Length < 0 || span.Start + span.Length > text.Length) throw new FormatException("JSON 片段越界");
                    return text.Substring(span.Start, span.Length);
                }

                /// <summary>
                /// A name span includes both quotes, so Length - 2 is the key's length. For "id"
                /// the span is 4 long, and 2 characters are compared from Start + 1.
                /// </summary>
                private bool KeyEquals(JsonSpan name, string key)
                {
                    // Keys without escapes compare in place; escaped ones are decoded first.
                    if (text.IndexOf('\\', name.Start, name.Length) < 0)
                        return name.Length - 2 == key.Length && string.CompareOrdinal(text, name.Start + 1, key, 0, key.Length) == 0;
                    return CnipaFeeMapper.DecodeString(Slice(name)) == key;
                }

                private JsonSpan ParseValue(ref int position, int depth)
                {
                    // Depth rises by one per object or array level. A value at depth 257 throws
                    // here before any deeper recursion.
                    if (depth > MaxDepth) throw new FormatException("JSON 嵌套过深");
                    int start = position;
                    // At the end of the text Peek returns '\0', which falls to ParseNumber and
                    // throws there, so a missing value is reported as a format error.
                    switch (Peek(position))
                    {
                        case '{':
                            position = SkipSpace(position + 1);
                            if (Peek(position) != '}')
                            {
                                while (true)
                                {
                                    ParseString(ref position);
                                    position = SkipSpace(position);
                                    Expect(ref position, ':');
                                    position = SkipSpace(position);
                                    ParseValue(ref position, depth + 1);
                                    position = SkipSpace(position);
                                    // After a member, anything but ',' leaves the loop and Expect
                                    // then demands '}'. A trailing comma as in {"a":1,} fails in
                                    // ParseString, because a quoted key must follow the comma.
                                    if (Peek(position) != ',') break;
                                    position = SkipSpace(position + 1);
                                }
                            }
                            Expect(ref position, '}');
                            return new JsonSpan(start, position - start, '{');
                        case '[':
                            position = SkipSpace(position + 1);
                            if (Peek(position) != ']')
                            {
                                while (true)
                                {
                                    ParseValue(ref position, depth + 1);
                                    position = SkipSpace(position);
                                    // A trailing comma as in [1,] fails in the next ParseValue,
                                    // since ']' reaches ParseNumber and is rejected.
                                    if (Peek(position) != ',') break;
                                    position = SkipSpace(position + 1);
                                }
                            }
                            Expect(ref position, ']');
                            return new JsonSpan(start, position - start, '[');
                        case '"':
                            // The returned span includes both quotes.
                            return ParseString(ref position);
                        case 't': return Literal(ref position, "true", 't');
                        case 'f': return Literal(ref position, "false", 'f');
                        // null gets Kind 'N' so it is not confused with the 'n' used for numbers.
                        case 'n': return Literal(ref position, "null", 'N');
                        default:
                            return ParseNumber(ref position);
                    }
                }

                private JsonSpan ParseString(ref int position)
                {
                    int start = position;
                    Expect(ref position, '"');
                    while (true)
                    {
                        // Running out of text before the closing quote throws, so an unterminated
                        // string never yields a span.
                        if (position >= text.Length) throw new FormatException("JSON 字符串未结束");
                        char c = text[position++];
                        if (c == '"') return new JsonSpan(start, position - start, '"');
                        // Raw characters below space, such as a literal newline, are only accepted
                        // in escaped form.
                        if (c < ' ') throw new FormatException("JSON 字符串含控制字符");
                        if (c != '\\') continue;
                        char escape = Peek(position++);
                        if (escape == 'u')
                        {
                            for (int i = 0; i < 4; i++)
                                if (!Uri.IsHexDigit(Peek(position++))) throw new FormatException("JSON 转义格式错误");
                        }
                        else if ("\"\\/bfnrt".IndexOf(escape) < 0 || escape == '\0') throw new FormatException("JSON 转义格式错误");
                    }
                }

                private JsonSpan ParseNumber(ref int position)
                {
                    int start = position;
                    if (Peek(position) == '-') position++;
                    // A leading 0 is taken alone, so "01" yields the span "0" and the enclosing
                    // parse then throws on the stray "1".
                    if (Peek(position) == '0') position++;
                    else if (Peek(position) >= '1' && Peek(position) <= '9') position = Digits(position);
                    else throw new FormatException("JSON 值格式错误");
                    // A fraction needs at least one digit after the point, so "1." throws. Tracing
                    // "-0.5e+3": the sign, then 0, then ".5", then "e+3", giving a span of length
                    // 7.
                    if (Peek(position) == '.')
                    {
                        int after = Digits(position + 1);
                        if (after == position + 1) throw new FormatException("JSON 数字格式错误");
                        position = after;
                    }
                    // The exponent takes an optional sign and at least one digit, so "1e" and
                    // "1e+" both throw.
                    if (Peek(position) == 'e' || Peek(position) == 'E')
                    {
                        position++;
                        if (Peek(position) == '+' || Peek(position) == '-') position++;
                        int after = Digits(position);
                        if (after == position) throw new FormatException("JSON 数字格式错误");
                        position = after;
                    }
                    return new JsonSpan(start, position - start, 'n');
                }

                private JsonSpan Literal(ref int position, string word, char kind)
                {
                    // The whole word must be present, so "tru" at the end of the text and "trux"
                    // both throw.
                    if (string.CompareOrdinal(text, position, word, 0, word.Length) != 0 || position + word.Length > text.Length)
                        throw new FormatException("JSON 值格式错误");
                    position += word.Length;
                    return new JsonSpan(position - word.Length, word.Length, kind);
                }

                /// <summary>
                /// Returns the index of the first non-digit. This equals the input when no digit is
                /// found, which callers use to detect a missing digit.
                /// </summary>
                private int Digits(int position)
                {
                    while (Peek(position) >= '0' && Peek(position) <= '9') position++;
                    return position;
                }

                private void Expect(ref int position, char expected)
                {
                    if (Peek(position) != expected) throw new FormatException("JSON 缺少 '" + expected + "'");
                    position++;
                }

                /// <summary>
                /// Positions outside the text read as '\0', so the parsers can look ahead without
                /// their own bounds checks; '\0' matches no token character.
                /// </summary>
                private char Peek(int position) { return position >= 0 && position < text.Length ? text[position] : '\0'; }

                /// <summary>
                /// Only the four JSON whitespace characters are skipped. Other Unicode spaces stay
                /// in place and then fail as unexpected content.
                /// </summary>
                private int SkipSpace(int position)
                {
                    while (position < text.Length && (text[position] == ' ' || text[position] == '\t' || text[position] == '\n' || text[position] == '\r')) position++;
                    return position;
                }
            }
        }
    }
}
