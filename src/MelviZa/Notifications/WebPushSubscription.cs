using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelviZa.Notifications;

/// <summary>
/// A browser's push subscription. Keys holds the browser's keys object as JSON text, from which
/// P256Dh and Auth are read.
/// </summary>
public class WebPushSubscription
{
    public string Id { get; set; } = Global.NewId();
    public string? UserId { get; set; }
    public string Endpoint { get; set; } = "";
    [JsonConverter(typeof(RawJsonTextConverter))]
    public string Keys { get; set; } = "";

    [JsonIgnore]
    public string P256Dh => ReadKey("p256dh");
    [JsonIgnore]
    public string Auth => ReadKey("auth");

    private string ReadKey(string name)
    {
        using var document = JsonDocument.Parse(Keys);
        return document.RootElement.GetProperty(name).GetString() ?? "";
    }

    /// <summary>
    /// Reads any JSON value (the keys object) as its text, and writes the text back as JSON.
    /// </summary>
    private class RawJsonTextConverter : JsonConverter<string>
    {
        public override string Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            using var document = JsonDocument.ParseValue(ref reader);
            return document.RootElement.GetRawText();
        }

        public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options) =>
            writer.WriteRawValue(value);
    }
}
