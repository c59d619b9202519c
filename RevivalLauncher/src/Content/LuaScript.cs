using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Revival.Content
{
    /// <summary>
    /// The game scripts, shipped as resources from Content/Scripts; one set serves every client
    /// year. A line <c>--@part</c> takes in the shared part part.lua. A placeholder
    /// <c>{{NAME:kind}}</c> becomes the field's value as a checked Lua literal of that kind, so no
    /// field can turn into code; <c>{{NAME:kind?}}</c> may be left out and then gets the kind's
    /// empty value. Fields a script doesn't use are ignored.
    /// </summary>
    public static class LuaScript
    {
        static readonly Regex Part = new(@"^--@(\w+)\r?$", RegexOptions.Multiline);
        static readonly Regex Placeholder = new(@"\{\{(\w+):(\w+)(\?)?\}\}");
        const string LuaString = @"""(?:[^""\\\r\n]|\\[^\r\n])*""|'(?:[^'\\\r\n]|\\[^\r\n])*'";
        const string LuaNumber = @"-?[0-9]+(?:\.[0-9]+)?(?:[eE][-+]?[0-9]+)?";
        static readonly Regex Number = new("^" + LuaNumber + @"\z");
        static readonly Regex Name = new(@"^[A-Za-z0-9_]{3,20}\z");
        // What a table of constants is made of: strings, numbers, true/false/nil, braces and
        // separators, and keys that are names or a constant in brackets. No call, operator or
        // comment can be spelled with these.
        static readonly Regex TableToken = new(@"\G[ \t\r\n]*(?:" + LuaString + "|" + LuaNumber
            + @"|(?:[A-Za-z_][A-Za-z0-9_]*|\[[ \t]*(?:" + LuaString + "|" + LuaNumber + @")[ \t]*\])[ \t\r\n]*="
            + @"|(?:true|false|nil)\b|[{},;])");

        public static string Render(string year, string template, Dictionary<string, string> fields)
        {
            // Parts go in first, so their placeholders are filled like the template's own.
            string script = Part.Replace(Script(template), part => Script(part.Groups[1].Value));
            return Placeholder.Replace(script, placeholder =>
            {
                string name = placeholder.Groups[1].Value, kind = placeholder.Groups[2].Value;
                if (fields.TryGetValue(name, out string? value)) return Literal(kind, name, value);
                if (placeholder.Groups[3].Success) return kind switch { "int" or "number" => "0", "bool" => "false", "table" => "{}", _ => "\"\"" };
                throw new ArgumentException("The " + template + " script needs " + name + ".", nameof(fields));
            });
        }

        /// <summary>The value as decimal text, when it lies within min..max.</summary>
        public static string Int(int value, int min, int max) =>
            value >= min && value <= max ? value.ToString(CultureInfo.InvariantCulture)
                : throw new ArgumentOutOfRangeException(nameof(value), value, "Must be " + min + " to " + max + ".");

        /// <summary>A host name or IP address, unquoted.</summary>
        public static string Host(string host) =>
            Uri.CheckHostName(host) != UriHostNameType.Unknown ? host
                : throw new ArgumentException("Not a host name or address: " + host, nameof(host));

        /// <summary>A player name: 3 to 20 letters, digits or underscores.</summary>
        public static string UserName(string name) =>
            Name.IsMatch(name ?? "") ? name!
                : throw new ArgumentException("Not a valid player name: " + name, nameof(name));

        static string Script(string name) => RevivalLauncher.Ui.ResourceText("Revival.Content.Scripts." + name + ".lua");

        static string Literal(string kind, string name, string value) => kind switch
        {
            "int" when int.TryParse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int number) => number.ToString(CultureInfo.InvariantCulture),
            "number" when Number.IsMatch(value) => value,
            "bool" when value is "true" or "false" => value,
            "string" => Quote(value),
            "host" => Quote(Host(value)),
            "name" => Quote(UserName(value)),
            "table" when IsTable(value) => value,
            _ => throw new ArgumentException(name + " is not a Lua " + kind + ": " + value, nameof(value)),
        };

        /// <summary>
        /// A Lua string literal. Quotes and backslashes are escaped, and every other byte outside
        /// printable ASCII (newlines, UTF-8) is written as a decimal escape.
        /// </summary>
        static string Quote(string value)
        {
            var lua = new StringBuilder("\"");
            foreach (byte b in Encoding.UTF8.GetBytes(value))
            {
                if (b is (byte)'"' or (byte)'\\') lua.Append('\\').Append((char)b);
                else if (b < 32 || b > 126) lua.Append('\\').Append(b.ToString("000", CultureInfo.InvariantCulture));
                else lua.Append((char)b);
            }
            return lua.Append('"').ToString();
        }

        /// <summary>
        /// Whether the value is one table constructor holding only constants: it must open with a
        /// brace and close only at its end, so nothing can follow it as a statement.
        /// </summary>
        static bool IsTable(string value)
        {
            int depth = 0, end = 0;
            for (Match token = TableToken.Match(value); token.Success; token = token.NextMatch())
            {
                string text = token.Value.Trim();
                if (depth == 0 && (end > 0 || text != "{")) return false;
                depth += text == "{" ? 1 : text == "}" ? -1 : 0;
                end = token.Index + token.Length;
            }
            return end > 0 && depth == 0 && value.Substring(end).Trim(' ', '\t', '\r', '\n').Length == 0;
        }
    }
}
