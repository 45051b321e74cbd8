// Stand-in for the platform's domain library: a string that is kept in settings as a secret.
using System.Xml.Serialization;

namespace CloudStairsFramework.Domain.Data
{
    /// <summary>
    /// Wraps a secret string. XmlSerializer writes it as the text of its element.
    /// </summary>
    public class SensitiveString
    {
        [XmlText]
        public string Value { get; set; }

        public static explicit operator SensitiveString(string value)
        {
            return value == null ? null : new SensitiveString { Value = value };
        }

        public static explicit operator string(SensitiveString value)
        {
            return value?.Value;
        }
    }
}
