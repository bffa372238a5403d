/*
 * Holds validated retry and poll limits and maps an attempt index to a backoff delay in seconds.
 */
using System;
using System.Linq;

namespace Talnozo.Licensing.Native {
	public sealed class NativeRetryPolicy {
		private readonly int[] backoff;
		public int MaximumAttempts { get; }
		public int MaximumPolls { get; }
		public int MaximumSingleWaitSeconds { get; }
		public NativeRetryPolicy(int maximumAttempts = 3, int maximumPolls = 180, int maximumSingleWaitSeconds = 60, int[] backoffSeconds = null) {
			// Copies the caller's array so later changes to it cannot alter the policy.
			backoff = (backoffSeconds ?? new[] { 5, 10, 20 }).ToArray();
			if (maximumAttempts < 1 || maximumAttempts > 10 || maximumPolls < 1 || maximumPolls > 180 || maximumSingleWaitSeconds < 5 || maximumSingleWaitSeconds > 600 || backoff.Length == 0 || backoff.Any(x => x < 5 || x > maximumSingleWaitSeconds)) throw new ArgumentOutOfRangeException();
			MaximumAttempts = maximumAttempts; MaximumPolls = maximumPolls; MaximumSingleWaitSeconds = maximumSingleWaitSeconds;
		}
		/// <summary>
		/// Attempts past the table reuse its last entry, so with the default 5, 10, 20, attempt 4
		/// reads index 2 and waits 20; a negative attempt throws.
		/// </summary>
		public int Backoff(int attempt) => backoff[Math.Min(attempt, backoff.Length - 1)];
	}
}
