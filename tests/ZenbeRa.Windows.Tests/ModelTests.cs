/*
 * Checks TextRenderBuffer, which holds streamed text until a timer tick and renders final text at
 * once, with its render and timer callbacks replaced by counters; also checks PlayEditorState's
 * change detection.
 */
using ZenbeRa.Windows.Models;
using Xunit;

namespace ZenbeRa.Windows.Tests;

public class TextRenderBufferTests
{
    private readonly List<string> _renders = [];
    private int _timerStarts;
    private int _timerStops;
    private readonly TextRenderBuffer _buffer;

    /// <summary>
    /// The render callback appends to a list and the timer callbacks only count, so each test can
    /// read how often the buffer started, stopped and rendered.
    /// </summary>
    public TextRenderBufferTests() =>
        _buffer = new TextRenderBuffer(_renders.Add, () => _timerStarts++, () => _timerStops++);

    [Fact]
    public void StreamingBurstRendersOncePerTick()
    {
        _buffer.Update("He", isStreaming: true);
        _buffer.Update("Hello", isStreaming: true);
        _buffer.Update("Hello wor", isStreaming: true);
        Assert.Empty(_renders);
        Assert.Equal(1, _timerStarts);

        // The first Flush renders the latest pending text and stops the timer; the second finds
        // nothing pending and does nothing.
        _buffer.Flush();
        _buffer.Flush();
        Assert.Equal(["Hello wor"], _renders);
        Assert.Equal(1, _timerStops);
    }

    [Fact]
    public void FinalUpdateRendersAtOnceAndStopsTheTimer()
    {
        _buffer.Update("Hel", isStreaming: true);
        _buffer.Update("Hello world", isStreaming: false);
        Assert.Equal(["Hello world"], _renders);
        Assert.Equal(1, _timerStops);

        _buffer.Flush();
        Assert.Single(_renders);
    }

    [Fact]
    public void PauseKeepsThePendingText()
    {
        _buffer.Update("partial answer", isStreaming: true);
        // Pause stops the timer but keeps the pending text, which a later Flush still renders.
        _buffer.Pause();
        Assert.Empty(_renders);
        Assert.Equal(1, _timerStops);

        _buffer.Flush();
        Assert.Equal(["partial answer"], _renders);
    }
}

public class PlayEditorStateTests
{
    [Fact]
    public void LineEndingsDoNotCountAsChangesButEditsDo()
    {
        var state = new PlayEditorState("", "");
        state.AcceptBaseline("Daily report", "let a = 1\nprint(a)\n");

        // Carriage returns in place of line feeds do not count as a change, but a new title or new
        // code does.
        Assert.False(state.IsModified("Daily report", "let a = 1\rprint(a)\r"));
        Assert.True(state.IsModified("Daily report 2", "let a = 1\rprint(a)\r"));
        Assert.True(state.IsModified("Daily report", "let a = 2\rprint(a)\r"));
    }
}
