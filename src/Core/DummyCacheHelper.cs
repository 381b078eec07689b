using System;
using Telmeria.Sysatia.Interface;

namespace Telmeria.Sysatia.Sync
{
	/// <summary>
	/// Pseudo cache object that returns always the same object. This class is
	/// useful to boost a synchronization (since hash calculation is not needed
	/// anymore) at the price of potential errors of synchronization.
	/// </summary>
	public class DummyCacheHelper : ICacheHelper
	{

		private IAccount _account;

		/// <summary>
		/// Put, Delete and Clear store nothing, so Get never depends on earlier calls.
		/// </summary>
		public DummyCacheHelper(IAccount account)
		{
			this._account = account;
		}

		/// <summary>
		/// returns always the same dummy hash.
		/// </summary>
		public IHash Get(IContainer cont, string relativePath, DateTime currentLastModified)
		{
			// Every path gets the account's DummyHash. Content changes that only a real hash would
			// show go unnoticed.
			return this._account.DummyHash;
		}

		/// <summary>
		/// irrelevant for the dummy implementation
		/// </summary>
		public void Put(IContainer cont, string relativePath, DateTime lastModified, IHash hash)
		{
		}

		/// <summary>
		/// irrelevant for the dummy implementation
		/// </summary>
		public void Delete(IContainer cont, string relativePath)
		{
		}

		/// <summary>
		/// irrelevant for the dummy implementation
		/// </summary>
		public void Clear()
		{
		}
	}
}
