/*
 * Event data for account quota: the account type plus the used and total amounts.
 */
using System;

namespace Telmeria.Sysatia.Sync
{
	public class QuotaEventArgs : EventArgs
	{
		public enum AccountType
		{
			Limited,
			Unlimited
		};

		/// <summary>
		/// Total becomes 0.0 when the caller omits it.
		/// </summary>
		public QuotaEventArgs(AccountType accountType, double currentQuota, double totalQuota = 0.0)
		{
			Account = accountType;
			Used = currentQuota;
			Total = totalQuota;
		}

		public AccountType Account { get; private set; }

		public double Used { get; private set; }

		public double Total { get; private set; }
	}
}
