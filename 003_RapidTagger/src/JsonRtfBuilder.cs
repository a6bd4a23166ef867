/*
 * Turns JSON text into an RTF document for a RichTextBox, colouring keys, string values, numbers
 * and bare words with a five-colour table chosen by Fluent.Dark. It scans characters in one pass
 * instead of parsing, so malformed JSON still produces output, coloured by the same rules. Every
 * character goes through AppendChar for RTF escaping, and SetColor writes a \cf switch only when
 * the colour index changes.
 */
using System;
using System.Text;

namespace RapidTagger
{
    /// <summary>
    /// Reusable RTF builder for syntax highlighting in WinForms RichTextBoxes.
    /// Colors follow the active light or dark theme.
    /// </summary>
    public static class JsonRtfBuilder
    {
        public static string GenerateRtf(string json)
        {
            // Blank or whitespace-only input returns an empty string, not an empty RTF document.
            if (string.IsNullOrWhiteSpace(json)) return "";

            var sb = new StringBuilder(json.Length * 3);

            // Monospaced Consolas font.
            sb.Append(@"{\rtf1\ansi\ansicpg1252\deff0\nouicompat\deflang1033");
            sb.Append(@"{\fonttbl{\f0\fnil\fcharset0 Consolas;}}");

            // --- Query the active theme colors ---
            var isDark = Fluent.Dark;
            var keysRtf = isDark ? @"\red156\green220\blue254" : @"\red4\green81\blue165";      // Dark Blue
            var stringsRtf = isDark ? @"\red206\green145\blue120" : @"\red163\green21\blue21";  // Dark Red
            var numsRtf = isDark ? @"\red181\green206\blue168" : @"\red9\green134\blue88";      // Dark Green
            var boolsRtf = isDark ? @"\red86\green156\blue214" : @"\red0\green0\blue255";       // Blue
            var defaultRtf = isDark ? @"\red206\green206\blue206" : @"\red96\green96\blue96";   // Gray

            // The leading empty entry takes index 0, so the colours are 1 keys, 2 strings, 3
            // numbers, 4 words and 5 default.
            sb.Append($"{{\\colortbl ;{keysRtf};{stringsRtf};{numsRtf};{boolsRtf};{defaultRtf};}}");
            // \fs counts half-points, so 20 is 10 pt; at zoom 1.25 this writes \fs25.
            sb.Append($"\\f0\\fs{(int)Math.Round(20f * UiZoom.Factor)}\\cf5 ");

            // Records the \cf already in effect, matching the \cf5 just written.
            int currentColor = 5;

            void SetColor(int colorIndex)
            {
                if (colorIndex != currentColor)
                {
                    // The trailing space ends the control word so the following text is not read
                    // as part of it.
                    sb.Append($"\\cf{colorIndex} ");
                    currentColor = colorIndex;
                }
            }

            void AppendChar(char c)
            {
                if (c == '\\') sb.Append("\\\\");
                else if (c == '{') sb.Append("\\{");
                else if (c == '}') sb.Append("\\}");
                else if (c == '\n') sb.Append(@"\line ");
                else if (c == '\r') { /* Skip CR since \line handles it */ }
                else if (c >= 128) sb.Append($"\\u{(int)c}?"); // Unicode support
                else sb.Append(c);
            }

            bool inString = false;
            bool isKey = false;

            for (int i = 0; i < json.Length; i++)
            {
                char c = json[i];

                if (inString)
                {
                    AppendChar(c);
                    // The character after a backslash is copied unchecked, so an escaped quote
                    // does not end the string.
                    if (c == '\\') // Escaped character inside string
                    {
                        i++;
                        if (i < json.Length) AppendChar(json[i]);
                    }
                    else if (c == '"')
                    {
                        inString = false;
                        // The closing quote is still written in the string's colour before the
                        // reset.
                        SetColor(5);
                    }
                    continue;
                }

                if (c == '"')
                {
                    inString = true;

                    // Look ahead to see if this string is followed by a ':'
                    int lookahead = i + 1;
                    bool isEscaped = false;
                    while (lookahead < json.Length)
                    {
                        // Toggling handles runs of backslashes: in \\" the pair escapes itself, so
                        // the quote still closes the string.
                        if (json[lookahead] == '\\') { isEscaped = !isEscaped; lookahead++; }
                        else if (json[lookahead] == '"' && !isEscaped)
                        {
                            lookahead++;
                            while (lookahead < json.Length && char.IsWhiteSpace(json[lookahead])) lookahead++;
                            if (lookahead < json.Length && json[lookahead] == ':') { isKey = true; break; }
                            else { isKey = false; break; }
                        }
                        else { isEscaped = false; lookahead++; }
                    }

                    SetColor(isKey ? 1 : 2);
                    AppendChar(c);
                }
                else if (char.IsDigit(c) || c == '-')
                {
                    // A run that starts with a digit or '-' and takes digits, '.', 'e', 'E', '+'
                    // and '-', so -1.5e+3 gets one colour.
                    SetColor(3);
                    AppendChar(c);
                    while (i + 1 < json.Length && (char.IsDigit(json[i + 1]) || json[i + 1] == '.' || json[i + 1] == 'e' || json[i + 1] == 'E' || json[i + 1] == '+' || json[i + 1] == '-'))
                    {
                        i++;
                        AppendChar(json[i]);
                    }
                    SetColor(5);
                }
                else if (char.IsLetter(c))
                {
                    // Any run of letters outside a string gets colour 4, which covers true, false
                    // and null.
                    SetColor(4);
                    AppendChar(c);
                    while (i + 1 < json.Length && char.IsLetter(json[i + 1]))
                    {
                        i++;
                        AppendChar(json[i]);
                    }
                    SetColor(5);
                }
                else
                {
                    SetColor(5);
                    AppendChar(c);
                }
            }

            // Closes the outer rtf group opened at the start.
            sb.Append("}");
            return sb.ToString();
        }
    }
}
