/*
 * Holds a fixed trial-pilot identity and a browser URI that can be opened at most once.
 * BoundedTrialPilot.Ready is true only when three environment values all equal Subject.
 * BrowserConnectionIntent keeps the URI until Launch. BoundUntil can only shorten the deadline,
 * records a baseline clock reading and installs a currency check. Launch takes the URI before
 * checking anything, so a rejected call also uses it up.
 */
using System;
using System.IO.Pipes;
using System.Linq;
using System.Net.Sockets;
using System.Net.Http;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using Talnozo.Compatibility;
using Microsoft.Win32;

namespace Talnozo.Licensing.Native
{
    public static class BoundedTrialPilot
    {
        public const string Subject = "8c8d8f5c-ec09-4254-9ca3-abfbaf87d44e";
        public const string DisplayAccount = "trial.pilot@example.com";
        public const string ProfileFolder = "TALNOZO-TrialPilot";
        public const string ProfileName = "revit2026-bounded-trial-v1";
        /// <summary>
        /// The reader is called with each variable name; a missing or different value makes the
        /// result false.
        /// </summary>
        public static bool Ready(Func<string, string> readEnvironment)
        {
            return readEnvironment("TALNOZO_TRIAL_PILOT_SUBJECT") == Subject && readEnvironment("TALNOZO_TRIAL_PILOT_BACKEND_READY") == Subject && readEnvironment("TALNOZO_TRIAL_PILOT_USER_READY") == Subject;
        }
    }
    public sealed class BrowserConnectionIntent : RedactedModel
    {
        private string completeUri;
        private long deadline;
        private long observed;
        private Func<long> utcSeconds = () => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        private Func<bool> current = () => true;
        internal BrowserConnectionIntent(string value, long expiresAt)
        {
            completeUri = NativeWire.BrowserUri(value);
            deadline = expiresAt;
        }
        /// <summary>
        /// Math.Min means a later, longer expiry never extends an earlier deadline.
        /// </summary>
        internal void BoundUntil(long expiresAt, Func<long> clock, Func<bool> isCurrent)
        {
            deadline = Math.Min(deadline, expiresAt);
            utcSeconds = clock;
            observed = clock();
            current = isCurrent;
        }
        public void Launch(Action<string> open)
        {
            string uri = Interlocked.Exchange(ref completeUri, null) ?? throw new NativeProtocolException();
            long now = utcSeconds();
            // With observed at 0 unless bound, a clock reading below the bound reading counts as
            // time moving backwards; the deadline itself is already too late.
            if (now <= 0 || now < observed || now >= deadline || !current()) throw new NativeProtocolException();
            open(NativeWire.BrowserUri(uri));
        }
    }
}
