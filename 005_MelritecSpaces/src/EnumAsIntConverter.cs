/*
 * Newtonsoft converter for enums and nullable enums. WriteJson emits the numeric value, and
 * ReadJson accepts integers, numeric strings or member names, so input written either way reads
 * back.
 */
using System;
using Newtonsoft.Json;

namespace Melritec.Spaces
{
    /// <summary>
    /// Writes an enum as its integer value, so saved workspaces and server replies carry numbers
    /// (as JsonUtility writes them); reads numbers, and names as well.
    /// </summary>
    public class EnumAsIntConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            Type type = Nullable.GetUnderlyingType(objectType) ?? objectType;
            return type.IsEnum;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value == null)
            {
                writer.WriteNull();
                return;
            }
            // Convert.ToInt64 takes the enum's underlying number, whatever its integral type.
            writer.WriteValue(Convert.ToInt64(value));
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            Type enumType = Nullable.GetUnderlyingType(objectType) ?? objectType;
            switch (reader.TokenType)
            {
                case JsonToken.Null:
                    // A null token gives null for a nullable enum and the zero value for a plain
                    // one.
                    return enumType == objectType ? Activator.CreateInstance(enumType) : null;
                case JsonToken.Integer:
                    // Enum.ToObject keeps a number that has no named member as it is.
                    return Enum.ToObject(enumType, Convert.ToInt64(reader.Value));
                case JsonToken.String:
                    string text = (string)reader.Value;
                    // A quoted number such as "2" is read as the value 2; otherwise the name is
                    // matched ignoring case, and Enum.Parse throws for an unknown name.
                    if (long.TryParse(text, out long number))
                    {
                        return Enum.ToObject(enumType, number);
                    }
                    return Enum.Parse(enumType, text, true);
                default:
                    throw new JsonSerializationException($"Unexpected token {reader.TokenType} for enum {enumType.Name}.");
            }
        }
    }
}
