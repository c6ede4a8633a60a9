/*
 * Lists the lifecycle states the launcher reports for the local backend.
 */
using System.Net.Http.Headers;
using System.IO.Compression;
using System.Text.Json;

namespace ZenbeRa.Windows.Services;

public enum BackendState
{
    NeedsSetup,
    Installing,
    Starting,
    Running,
    Failed
}
