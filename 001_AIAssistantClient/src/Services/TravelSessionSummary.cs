/*
 * Defines the JSON shape of saved conversations: each summary holds an id, title, creation time
 * and a list of role/text messages. JsonPropertyName fixes lowercase snake_case names in the file,
 * independent of the C# property names.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;

namespace AIAssistantClient.Services
{
    public record StoredTravelMessage(
        [property: JsonPropertyName("role")]      string Role,
        [property: JsonPropertyName("text")]      string Text);

    public class TravelSessionSummary
    {
        [JsonPropertyName("id")]         public Guid   Id        { get; set; }
        [JsonPropertyName("title")]      public string Title     { get; set; } = "";
        [JsonPropertyName("created_at")] public DateTime CreatedAt { get; set; }
        [JsonPropertyName("messages")]
        public List<StoredTravelMessage> Messages { get; set; } = new();
    }
}
