/*
 * Throttles MarkdownTextBlock's renders. While a message streams, each update only replaces the
 * pending text and makes sure the timer runs; every timer tick (Flush) renders the newest pending
 * text once, so a burst of tokens costs one render per tick. A final (not streaming) update renders
 * at once and stops the timer. Pause stops the timer but keeps the pending text for the next
 * Update or Flush.
 */
namespace ZenbeRa.Windows.Models;

public sealed class TextRenderBuffer
{
    private readonly Action<string> _render;
    private readonly Action _startTimer;
    private readonly Action _stopTimer;
    private string? _pending;
    private string? _rendered;
    private bool _timerRunning;

    public TextRenderBuffer(Action<string> render, Action startTimer, Action stopTimer)
    {
        _render = render;
        _startTimer = startTimer;
        _stopTimer = stopTimer;
    }

    public void Update(string markdown, bool isStreaming)
    {
        markdown ??= "";
        if (isStreaming)
        {
            _pending = markdown;
            if (!_timerRunning)
            {
                _timerRunning = true;
                _startTimer();
            }
            return;
        }
        StopTimer();
        _pending = null;
        RenderIfChanged(markdown);
    }

    /// <summary>Renders the pending text, if any; with nothing pending the timer is stopped.</summary>
    public void Flush()
    {
        if (_pending is null)
        {
            StopTimer();
            return;
        }
        var text = _pending;
        _pending = null;
        RenderIfChanged(text);
    }

    public void Pause() => StopTimer();

    private void RenderIfChanged(string text)
    {
        if (string.Equals(text, _rendered, StringComparison.Ordinal)) return;
        _rendered = text;
        _render(text);
    }

    private void StopTimer()
    {
        if (!_timerRunning) return;
        _timerRunning = false;
        _stopTimer();
    }
}
