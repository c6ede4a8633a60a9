/*
 * One tool call of an assistant message, shown in the message's tool-call expander: the tool's
 * name, its arguments and its result as indented JSON (a plain string is shown as it is). Two are
 * equal when their texts are, so a message can tell when a polled record changed a call.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZenbeRa.Windows.Models;

public sealed record ToolCallViewModel
{
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    public string Name { get; init; } = "";
    public string Arguments { get; init; } = "";
    public string Result { get; init; } = "";

    /// <summary>A log's tool_calls entry {name, arguments, result}; missing parts stay empty.</summary>
    public static ToolCallViewModel FromNode(JsonNode? call) => new()
    {
        Name = call?["name"] is JsonValue name && name.TryGetValue<string>(out var text) && text.Length > 0 ? text : "tool",
        Arguments = Format(call?["arguments"]),
        Result = Format(call?["result"]),
    };

    private static string Format(JsonNode? node) => node switch
    {
        null => "",
        JsonValue value when value.TryGetValue<string>(out var text) => text,
        _ => node.ToJsonString(Indented),
    };
}
