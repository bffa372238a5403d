/*
 * Lists the license and access notices the UI can show, including success.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Talnozo.UI;

public enum LicenseAccessNoticeKind
{
    SignIn, Refresh, Network, DeviceLimit, ExpiredOrMissing, NotCovered, Success
}
