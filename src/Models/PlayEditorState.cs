/*
 * The last saved (or loaded) name and source of the Play editor, so PlaysPage asks before
 * discarding only when the editor really differs. A WinUI TextBox turns every line break into
 * "\r", so text is compared with line endings normalised to "\n".
 */
namespace ZenbeRa.Windows.Models;

public sealed class PlayEditorState
{
    private string _name;
    private string _source;

    public PlayEditorState(string name, string source)
    {
        _name = Normalize(name);
        _source = Normalize(source);
    }

    public void AcceptBaseline(string name, string source)
    {
        _name = Normalize(name);
        _source = Normalize(source);
    }

    public bool IsModified(string name, string source) =>
        !string.Equals(_name, Normalize(name), StringComparison.Ordinal)
        || !string.Equals(_source, Normalize(source), StringComparison.Ordinal);

    private static string Normalize(string? text) =>
        (text ?? "").Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
}
