using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Mvc.ModelBinding.Validation;

namespace MelviZa.Notifications;

/// <summary>
/// A browser's push subscription. Keys holds the browser's keys object as JSON text, from which
/// P256Dh and Auth are read. A body without endpoint or keys leaves them null, which model
/// validation refuses; it does not read P256Dh and Auth.
/// </summary>
public class WebPushSubscription
{
    public string Id { get; set; } = Global.NewId();
    public string? UserId { get; set; }
    public string Endpoint { get; set; } = null!;
    [JsonConverter(typeof(RawJsonTextConverter))]
    public string Keys { get; set; } = null!;

    [JsonIgnore, ValidateNever]
    public string P256Dh => ReadKey("p256dh");
    [JsonIgnore, ValidateNever]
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
