/*
 * Immutable record of one install's counts; both computed properties rebuild their value from the
 * positional fields on every read, so nothing is cached.
 */
using System.Collections.Generic;

namespace ZenbeRa.Windows.Services;

public sealed record CommunityInstallSummary(
    string PackageHash,
    string PackageTitle,
    string PackageSlug,
    string Version,
    int KnowledgeRecords,
    int Flows,
    int Blocks,
    int Scripts,
    int Plays)
{
    public int Total => KnowledgeRecords + Flows + Blocks + Scripts + Plays;

    public string DisplayText
    {
        get
        {
            var parts = new List<string>();
            if (KnowledgeRecords > 0) parts.Add($"{KnowledgeRecords} Knowledge records");
            if (Flows > 0) parts.Add($"{Flows} Flows (disabled)");
            if (Blocks > 0) parts.Add($"{Blocks} Blocks");
            if (Scripts > 0) parts.Add($"{Scripts} Scripts (disabled)");
            if (Plays > 0) parts.Add($"{Plays} Plays (saved, not run)");
            // Zero counts are skipped, so 2 records and 1 flow give "Installed T: 2 Knowledge
            // records, 1 Flows (disabled)." and all zeros give "Installed T: ."
            return $"Installed {PackageTitle}: {string.Join(", ", parts)}.";
        }
    }
}
