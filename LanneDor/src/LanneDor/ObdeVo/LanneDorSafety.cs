/*
 * Provides helpers that guard status loading, gate record changes behind four conditions and
 * convert refund amounts to cents.
 */
using System;

namespace LanneDor.ObdeVo
{
    internal static class LanneDorStatusSafety
    {
        internal static bool TryLoad(Action load, Action<Exception> failed)
        {
            // An exception thrown by the failure callback is swallowed, so a failed load returns
            // false instead of raising a second exception.
            try { load(); return true; }
            catch (Exception x) { try { failed(x); } catch { } return false; }
        }
        internal static bool CanMutate(bool workflow, bool loaded, bool role, bool eligible)
            => workflow && loaded && role && eligible;
    }

    public static class LanneDorUiProtocol
    {
        /// <summary>Converts an exact dollar amount to cents and rejects impossible or overpaid refunds.</summary>
        public static long AmountMinor(decimal amount, decimal balance)
        {
            // For example, 12.34 against a balance of 20 yields 1234, while 12.345, 0 or 25 throw.
            if (amount <= 0 || amount > balance || decimal.Round(amount, 2) != amount)
                throw new ArgumentOutOfRangeException(nameof(amount));
            return (long)(amount * 100m);
        }
    }
}
