/*
 * Shows background content under an account entry card, and while the view model's BlocksContent
 * is true it keeps keyboard focus, clicks and automation children inside ModalCard. Loading or a
 * new DataContext subscribes to PropertyChanged. Changes to BlocksContent and Status call
 * UpdateEntry, which compares against the blocked field so that focus is saved and moved in only
 * when blocking begins and restored only when it ends. Focus that lands outside the card is
 * cancelled and sent back through the dispatcher, and the preview key handler deals with Escape
 * and Tab.
 */
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Talnozo.UI;

/// <summary>Keeps keyboard focus on the account panel while it blocks the background content.</summary>
public partial class AccountEntryHost : UserControl
{
    public static readonly DependencyProperty BackgroundContentProperty =
        DependencyProperty.Register(nameof(BackgroundContent), typeof(object), typeof(AccountEntryHost));

    private AccountEntryViewModel? model;
    private IInputElement? previousFocus;
    private bool blocked;
    public object? BackgroundContent
    {
        get => GetValue(BackgroundContentProperty);
        set => SetValue(BackgroundContentProperty, value);
    }

    public AccountEntryHost()
    {
        InitializeComponent();
        // Makes the card its own focus scope so its last focused element is tracked apart from the
        // window's; UpdateEntry and EntryKey clear that record through SetFocusedElement.
        FocusManager.SetIsFocusScope(ModalCard, true);
        Loaded += (_, _) => Observe();
        Unloaded += (_, _) =>
        {
            StopObserving();
            // Drops keyboard focus that would otherwise stay on an element that is leaving the
            // tree.
            if (IsKeyboardFocusWithin) Keyboard.ClearFocus();
        };
        DataContextChanged += (_, _) =>
        {
            // The old model is unsubscribed first; if the host is not loaded yet, the Loaded
            // handler does the subscribing.
            StopObserving();
            if (IsLoaded) Observe();
        };
        PreviewKeyDown += EntryKey;
        PreviewGotKeyboardFocus += (_, e) =>
        {
            if (model?.BlocksContent != true || e.NewFocus is not DependencyObject target
                || Within(target, ModalCard))
            {
                return;
            }

            // Cancels the move out of the card and refocuses it through BeginInvoke, after the
            // current focus change has finished.
            e.Handled = true;
            Dispatcher.BeginInvoke(FocusEntry);
        };
        Overlay.PreviewMouseDown += (_, _) =>
        {
            if (model?.BlocksContent == true)
            {
                FocusEntry();
            }
        };
    }

    private void Observe()
    {
        model = DataContext as AccountEntryViewModel;
        if (model is not null)
        {
            // Removing before adding keeps a single subscription when Observe runs again for the
            // same model.
            model.PropertyChanged -= Changed;
            model.PropertyChanged += Changed;
        }

        UpdateEntry();
    }

    private void StopObserving()
    {
        if (model is not null)
        {
            model.PropertyChanged -= Changed;
        }
        model = null;
    }

    private void Changed(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(AccountEntryViewModel.BlocksContent)
            or nameof(AccountEntryViewModel.Status))
        {
            UpdateEntry();
        }
    }

    private void UpdateEntry()
    {
        var modal = model?.BlocksContent == true;
        if (modal != blocked && BackgroundContent is BrowserSurface browser)
        {
            browser.SetEntryBlocked(modal);
        }

        if (modal && !blocked)
        {
            // Only focus inside Backdrop is remembered, so what gets restored later is a
            // background element and never part of the card.
            if (Keyboard.FocusedElement is DependencyObject current
                && Within(current, Backdrop))
            {
                previousFocus = Keyboard.FocusedElement;
            }

            // Focus is pulled in only when it is already inside the host or nowhere, so focus
            // elsewhere in the window is left alone.
            if (IsKeyboardFocusWithin || Keyboard.FocusedElement is null)
            {
                _ = Dispatcher.BeginInvoke(FocusEntry);
            }
        }
        else if (!modal && blocked)
        {
            var hadFocus = IsKeyboardFocusWithin;
            // Clears the element the card's focus scope remembers so that it is not reactivated
            // later.
            FocusManager.SetFocusedElement(ModalCard, null);
            if (hadFocus)
            {
                // Restores the saved element only if it can still take focus; otherwise the host
                // itself gets focus.
                if (previousFocus is UIElement { IsVisible: true, IsEnabled: true, Focusable: true } element)
                {
                    element.Focus();
                }
                else
                {
                    Keyboard.ClearFocus();
                    Focus();
                }
            }

            previousFocus = null;
        }

        blocked = modal;
        // Raised on every call, including Status changes that do not switch blocking on or off.
        UIElementAutomationPeer.FromElement(this)?.RaiseAutomationEvent(
            AutomationEvents.LiveRegionChanged);
    }

    private void FocusEntry()
    {
        // Needed because a call queued through the dispatcher can run after the host unloads or
        // after blocking has ended.
        if (!IsLoaded || !IsVisible || model?.BlocksContent != true)
        {
            return;
        }

        // Preference order is BuyNow, then SignIn, then Cancel, and finally the card itself when
        // none of them is usable.
        if (BuyNowButton.IsVisible && BuyNowButton.IsEnabled)
        {
            BuyNowButton.Focus();
        }
        else if (SignInButton.IsVisible && SignInButton.IsEnabled)
        {
            SignInButton.Focus();
        }
        else if (CancelButton.IsVisible && CancelButton.IsEnabled)
        {
            CancelButton.Focus();
        }
        else
        {
            ModalCard.Focus();
        }
    }

    private void EntryKey(object sender, KeyEventArgs e)
    {
        if (model?.BlocksContent != true)
        {
            return;
        }

        if (e.Key == Key.Escape)
        {
            // When ShowTrialEnded is set, Escape runs CancelSwitch and keeps focus in the card;
            // otherwise it cancels if allowed and clears focus entirely.
            if (model.ShowTrialEnded)
            {
                model.CancelSwitch.Execute(null);
                FocusEntry();
                e.Handled = true;
            }
            else
            {
                if (model.Cancel.CanExecute(null))
                {
                    model.Cancel.Execute(null);
                }
                FocusManager.SetFocusedElement(ModalCard, null);
                Keyboard.ClearFocus();
                e.Handled = true;
            }
        }
        else if (e.Key == Key.Tab
            && new[] { BuyNowButton, ActivateCodeButton, CheckLicenseButton,
                SwitchAccountButton, CancelSwitchButton, SignInButton, CancelButton }
                .All(button => !button.IsVisible || !button.IsEnabled))
        {
            // When none of the listed buttons is both visible and enabled, Tab has nothing in the
            // card to move to, so focus is parked on the card and the key is consumed.
            ModalCard.Focus();
            e.Handled = true;
        }
    }

    private static bool Within(DependencyObject child, DependencyObject parent)
    {
        // Visual nodes climb the visual tree and all other nodes climb the logical tree; a node
        // counts as within itself.
        for (var node = child; node is not null;
            node = node is Visual ? VisualTreeHelper.GetParent(node)
                : LogicalTreeHelper.GetParent(node))
        {
            if (node == parent)
            {
                return true;
            }
        }

        return false;
    }

    private sealed class EntryHostPeer : FrameworkElementAutomationPeer
    {
        private readonly AccountEntryHost host;

        public EntryHostPeer(AccountEntryHost owner) : base(owner) => host = owner;

        protected override string GetClassNameCore() => "AccountEntryHost";
        protected override AutomationControlType GetAutomationControlTypeCore()
            => AutomationControlType.Pane;
        /// <summary>
        /// Names the pane from the view model's Title and falls back to a fixed label.
        /// </summary>
        protected override string GetNameCore()
            => (host.DataContext as AccountEntryViewModel)?.Title ?? "TALNOZO";
        /// <summary>
        /// While blocking, only ModalCard is exposed as a child, so automation clients cannot reach
        /// the background content.
        /// </summary>
        protected override System.Collections.Generic.List<AutomationPeer> GetChildrenCore()
            => host.DataContext is AccountEntryViewModel entry && entry.BlocksContent
                ? [UIElementAutomationPeer.CreatePeerForElement(host.ModalCard)]
                : base.GetChildrenCore();
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new EntryHostPeer(this);
}

/// <summary>Publishes the account entry card to automation clients as a group.</summary>
public sealed class EntryModalPanel : StackPanel
{
    protected override AutomationPeer OnCreateAutomationPeer() => new EntryModalPeer(this);

    private sealed class EntryModalPeer : FrameworkElementAutomationPeer
    {
        public EntryModalPeer(EntryModalPanel owner) : base(owner)
        {
        }

        protected override string GetClassNameCore() => "EntryModalPanel";
        protected override AutomationControlType GetAutomationControlTypeCore()
            => AutomationControlType.Group;
    }
}
