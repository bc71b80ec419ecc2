namespace lorriRo
{
	/// <summary>
	/// Account web-service request id. AccountApi.HttpTransport sends its name with each request.
	/// </summary>
	public enum ServiceRequestType
	{
		UserLogin,
		UserExists,
		UserRegister,
		UserUpdate,
		UserPasswordReset,
		UserPasswordChange,
		UserEmailChange,
		GetUserDevices,
		GetUserManifest,
		UploadUserFile,
		DownloadUserFile,
		DeleteUserFile,
		DeviceGet,
		DeviceRegister,
		DeviceUpdate,
		SubscriptionTransfer,
		SubscriptionAttachDevice,
		SubscriptionRemoveDevice,
		SubmitActivationCode,
		PurchaseValidate,
		PurchaseApprove,
		SendLog,
		ErrorReport,
		DebugSetDate,
		DebugReset,
	}
}
