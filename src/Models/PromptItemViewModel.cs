/*
 * One saved prompt of the Prompt Library, stored in prompt-library.json with System.Text.Json's
 * default options; the computed Preview is not written to the file.
 */
using System.Text.Json.Serialization;

namespace ZenbeRa.Windows.Models;

public sealed class PromptItemViewModel
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Text { get; set; } = "";

    [JsonIgnore]
    public string Preview => TextPreview.Of(Text, 120);
}
