using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Zenvonix.Security.AuthenticodeValidator
{
    /// <summary>
    /// A distinguished name such as "CN=Dev Code Signing, O=Zenvonix", compared by its
    /// attributes and their values whatever their order.
    /// </summary>
    public sealed class SubjectName
    {
        private readonly List<string> attributes;

        private SubjectName(List<string> attributes)
        {
            this.attributes = attributes;
        }

        /// <summary>
        /// Splits on commas, semicolons and plus signs that are neither escaped nor quoted. Gives
        /// null when a part is not of the form type=value.
        /// </summary>
        public static SubjectName Parse(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            var attributes = new List<string>();
            var part = new StringBuilder();
            var quoted = false;
            for (var i = 0; i <= name.Length; i++)
            {
                var c = i < name.Length ? name[i] : ',';
                if (c == '\\' && i + 1 < name.Length)
                {
                    part.Append(name[++i]);
                    continue;
                }
                if (c == '"')
                {
                    quoted = !quoted;
                    continue;
                }
                if (quoted || (c != ',' && c != ';' && c != '+'))
                {
                    part.Append(c);
                    continue;
                }

                var text = part.ToString();
                part.Clear();
                var equals = text.IndexOf('=');
                if (equals <= 0 || text.Substring(0, equals).Trim().Length == 0 || text.Substring(equals + 1).Trim().Length == 0)
                {
                    return null;
                }
                attributes.Add(text.Substring(0, equals).Trim().ToUpperInvariant() + "=" + text.Substring(equals + 1).Trim());
            }

            if (quoted)
            {
                return null;
            }

            attributes.Sort(StringComparer.Ordinal);
            return new SubjectName(attributes);
        }

        public bool IsSameAs(SubjectName other)
        {
            return other != null && attributes.SequenceEqual(other.attributes);
        }

        public override string ToString()
        {
            return string.Join(", ", attributes);
        }
    }
}
