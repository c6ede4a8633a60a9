/*
 * Lists the lifecycle states the launcher reports for the local backend.
 */

namespace ZenbeRa.Windows.Services;

public enum BackendState
{
    NeedsSetup,
    Installing,
    Starting,
    Running,
    Failed
}
