using System.Text.Json.Serialization;
namespace KeyBindings.Commands.Relay;
[JsonSerializable(typeof(Config))]
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, Converters = new Type[] { typeof(JsonStringEnumConverter<ButtonType>) })]
public partial class ConfigContext : JsonSerializerContext
{
}
