/*
 * Immutable record grouping account state, local snapshot and panel flags for display.
 */
namespace Talnozo.Licensing;

public sealed record AccountPanelView(
    AccountUiState State,
    AccountLocalSnapshot Local,
    bool Busy,
    bool Attached,
    bool ConfirmDisconnect,
    string DetailKey)
{
    /// <summary>
    /// Replaces the generated ToString, so logging never prints member values.
    /// </summary>
    public override string ToString() => "AccountPanelView [redacted]";
}
