using System.Text.Json;
using System.Text.Json.Serialization;

namespace Torritix.SupportAssist.Client.Utilities
{
    /// <summary>
    /// Shared JSON options, so every result type is written the same way.
    /// </summary>
    public static class JsonSerializerOptionsUtility
    {
        /// <summary>
        /// Options for writing results: indented, with enums written by name.
        /// </summary>
        public static JsonSerializerOptions JsonSerializeWriteOptions()
        {
            return new JsonSerializerOptions
            {
                WriteIndented = true,
                Converters = { new JsonStringEnumConverter() }
            };
        }
    }
}
