/*
 * Holds one password string, bound to the JSON property named "password".
 */
using System.Text.Json.Serialization;

namespace DorlaZo.Desktop.Services;

public sealed record GeneratedPasswordResponse(
    [property: JsonPropertyName("password")] string Password);
