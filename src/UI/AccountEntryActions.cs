/*
 * Defines the account entry actions the UI calls, plus an adapter that forwards each one to an
 * AccountPanelController. The interface defaults report Available as true and both optional
 * capabilities as false, and the optional actions throw NotSupportedException unless an
 * implementation provides them.
 */
using System.Threading.Tasks;
using Talnozo.Licensing;

namespace Talnozo.UI;

/// <summary>Exposes account entry actions; optional ones default to unavailable.</summary>
public interface IAccountEntryActions
{
    bool Available => true;
    bool StartsTrialAfterPairing => false;
    Task BeginExternalConnection();
    Task CancelPendingConnection();
    bool CanCheckLicense => false;
    bool CanSwitchAccount => false;
    Task OpenPublicSite() => throw new System.NotSupportedException();
    Task OpenActivationPage() => throw new System.NotSupportedException();
    Task CheckLicense() => throw new System.NotSupportedException();
    Task SwitchAccount() => throw new System.NotSupportedException();
}

public sealed class AccountEntryControllerActions : IAccountEntryActions
{
    private readonly AccountPanelController _controller;

    public AccountEntryControllerActions(AccountPanelController controller) => _controller = controller;
    public bool Available => _controller.Available;
    /// <summary>
    /// A trial starts after pairing only when the controller has both TrialPilot and
    /// ActivateAfterPairing set.
    /// </summary>
    public bool StartsTrialAfterPairing => _controller.TrialPilot && _controller.ActivateAfterPairing;
    public Task BeginExternalConnection() => _controller.Connect();
    public Task CancelPendingConnection() => _controller.Cancel();
    /// <summary>
    /// Whether license checks and account switching are offered follows the controller's CanUpdate
    /// and CanDisconnect flags.
    /// </summary>
    public bool CanCheckLicense => _controller.CanUpdate;
    public bool CanSwitchAccount => _controller.CanDisconnect;
    public Task OpenPublicSite() => _controller.OpenPublicSite();
    public Task OpenActivationPage() => _controller.OpenActivationPage();
    public Task CheckLicense() => _controller.Update();
    public Task SwitchAccount() => _controller.SwitchAccount();
}
