namespace lorriRo
{
	/// <summary>
	/// Result of a sign-in (AccountApi.PerformLogin): the name, key and comment it was made with,
	/// the server's answer and, when the server accepted, the signed-in record (Owner).
	/// </summary>
	internal class SessionInfo
	{
		public readonly string Name;

		public readonly string Key;

		public readonly string Comment;

		public ServiceResult Result = ServiceResult.Rejected;

		/// <summary>
		/// The server answered with an error code other than the one for an unknown account, so
		/// the account exists but was not let in.
		/// </summary>
		private bool accountKnown;

		/// <summary>
		/// Set by AccountApi when the server answers that the account still has to be confirmed.
		/// </summary>
		public bool IsDirty;

		private SessionRecord owner;

		public SessionInfo(string name, string key, string comment)
		{
			Name = name;
			Key = key;
			Comment = comment;
		}

		/// <summary>
		/// A sign-in is sent only with a name and a key.
		/// </summary>
		public bool IsReady
		{
			get { return !string.IsNullOrEmpty(Name) && !string.IsNullOrEmpty(Key); }
		}

		public void ApplyState(ServiceResult result, bool accountKnown, SessionRecord owner)
		{
			Result = result;
			this.accountKnown = accountKnown;
			this.owner = (result == ServiceResult.Accepted) ? owner : null;
		}

		public SessionRecord Owner
		{
			get { return owner; }
		}

		public bool HasOwner
		{
			get { return owner != null; }
		}

		public bool Succeeded
		{
			get { return HasOwner; }
		}

		/// <summary>
		/// The server could not be reached: the caller may try again.
		/// </summary>
		public bool IsOperable
		{
			get { return Result == ServiceResult.CommunicationsFailed; }
		}

		/// <summary>
		/// The server refused a known account (wrong key or not yet confirmed).
		/// </summary>
		public bool IsPending
		{
			get { return !HasOwner && Result == ServiceResult.Rejected && (accountKnown || IsDirty); }
		}

		/// <summary>
		/// A refused account that is confirmed: the key was wrong.
		/// </summary>
		public bool IsEnabled
		{
			get { return IsPending && !IsDirty; }
		}
	}
}
