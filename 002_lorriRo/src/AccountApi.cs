/*
 * Client side of a remote account service: static wrappers turn user, device and purchase records
 * into JSON requests and return the server's verdict as a ServiceResult, while LocalFileStore
 * keeps user and device records as text files in a cache directory. Most network wrappers check
 * IsOffline first and, if it is set, return CommunicationsFailed through NoResponseFromServer
 * without contacting the server. SendWithCallbacks lets a record write its own fields into the
 * request and read fields back from the parsed reply. PostJson adds the request-type key, sends a
 * form-encoded body and wraps the reply text in an ApiResponse, which parses lazily and works out
 * its result code on first access. The shared static state is the offline flags and
 * HttpTransport's cached last UserUpdate request and response.
 */
using lorriRo;
using lorriRo.Data;
using static lorriRo.Utilities;
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Text;
using System.Threading;
using System.Web;

static class AccountApi
{
    public static bool IsTestMode = false;
    public static bool ForceOffline = false;
    /// <summary>
    /// Written by the IsOffline setter; ForceOffline is a separate flag, and NoResponseFromServer
    /// clears it.
    /// </summary>
    public static bool OfflineEnabled = false;

    /// <summary>
    /// Reads true when either flag is set, but the setter writes only OfflineEnabled, so assigning
    /// false still reads true while ForceOffline is set.
    /// </summary>
    public static bool IsOffline
    {
        get { return (OfflineEnabled || ForceOffline); }
        set { OfflineEnabled = value; }
    }

    /// <summary>
    /// Shared early return for the offline path: clears ForceOffline and blocks the calling thread
    /// for three seconds. When url is non-null it also shows a modal OK box with url placed between
    /// two table strings. The CommunicationsFailed result lets callers treat this path like a real
    /// network failure.
    /// </summary>
    static ServiceResult NoResponseFromServer(string url)
    {
        ForceOffline = false;
        Thread.Sleep(3000);

        if (url != null)
        {
            iMessageBox.ShowModal(null, StringTable.Lookup(255500) + url + StringTable.Lookup(255614), StringTable.Lookup(255617), iMessageBox.Buttons.OK);
        }

        return ServiceResult.CommunicationsFailed;
    }

    /// <summary>
    /// Repeats action until serverResult holds anything but CommunicationsFailed, then returns
    /// true. Because serverResult is read after each call, the action has to assign that same
    /// variable, usually through a lambda that captures it, or the loop keeps seeing the old value.
    /// After each failure a Yes/No box asks whether to retry, and anything but Yes returns false.
    /// Only when count reaches exactly 3 does it first offer to open settings. For example,
    /// failures 1 and 2 show only the retry box, failure 3 shows both, and failures 4 and later
    /// show only the retry box again.
    /// </summary>
    public static bool RunWithRetry(string tryAgainExplanationWindowTitle, ref ServiceResult serverResult, Action action)
    {
        int count = 0;

        while (true)
        {
            action.Invoke();

            if (serverResult != ServiceResult.CommunicationsFailed)
            {
                return true;
            }

            ++count;
            if ((count == 3) && (iMessageBox.ShowModal(null, StringTable.Lookup(255646), StringTable.Lookup(254260), iMessageBox.Buttons.YesNo) == iDialogResult.Yes))
            {
                AppServices.AppSettings.Launch(StringTable.Lookup(255617));
            }

            if (iMessageBox.ShowModal(null, StringTable.Lookup(254237) + tryAgainExplanationWindowTitle + StringTable.Lookup(254276) + DeviceProfile.DefaultSource.ToString() + StringTable.Lookup(254299), StringTable.Lookup(255617), iMessageBox.Buttons.YesNo) != iDialogResult.Yes)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Unlike the account wrappers, this has no offline check and always goes to PostJson.
    /// </summary>
    public static ServiceResult SetDebugDate(string value)
    {
        JsonObject jsonObject = new JsonObject();
        jsonObject.Add(StringTable.Lookup(254412), value);

        return HttpTransport.PostJson(ServiceRequestType.DebugSetDate, jsonObject).Result;
    }

    public static ServiceResult ResetDebugData()
    {
        // The empty object still carries the request type, because PostJson adds that key.
        return HttpTransport.PostJson(ServiceRequestType.DebugReset, new JsonObject()).Result;
    }

    // manifest

    public static ServiceResult GetUserDevices(string username, string password, out AppCore.DeviceListRequest response)
    {
        // The out parameter is assigned before the offline check, so callers receive this
        // credential-filled request object on every path. Its response fields are filled by
        // ReadResponse only when the result is Accepted.
        AppCore.DeviceListRequest temp = new AppCore.DeviceListRequest();
        temp.UserName = username;
        temp.Password = password;

        response = temp;

        if (IsOffline)
        {
            return NoResponseFromServer(StringTable.Lookup(254417));
        }

        return HttpTransport.SendWithCallbacks(ServiceRequestType.GetUserDevices, temp.WriteRequest, temp.ReadResponse, true).Result;
    }

    /// <summary>
    /// Same pattern as GetUserDevices: python goes into DeviceId and spath into Folder, and
    /// response is handed out before the offline check.
    /// </summary>
    public static ServiceResult GetUserManifest(string username, string password, string python, AppCore.ServerPath spath, out AppCore.UserManifestRequest response)
    {
        AppCore.UserManifestRequest temp = new AppCore.UserManifestRequest();
        temp.UserName = username;
        temp.Password = password;
        temp.DeviceId = python;
        temp.Folder = spath;

        response = temp;

        if (IsOffline)
        {
            return NoResponseFromServer(StringTable.Lookup(253986));
        }

        return HttpTransport.SendWithCallbacks(ServiceRequestType.GetUserManifest, temp.WriteRequest, temp.ReadResponse, true).Result;
    }

    /// <summary>
    /// Builds the same request as DownloadUserFile and also carries filedate into FileDate.
    /// </summary>
    public static ServiceResult UploadUserFile(string username, string password, string python, AppCore.ServerPath spath, long filedate, string filename, out AppCore.UserFileRequest response)
    {
        AppCore.UserFileRequest temp = new AppCore.UserFileRequest();
        temp.UserName = username;
        temp.Password = password;
        temp.DeviceId = python;
        temp.Folder = spath;
        temp.FileDate = filedate;
        temp.FileName = filename;

        response = temp;

        if (IsOffline)
        {
            return NoResponseFromServer(StringTable.Lookup(254004));
        }

        return HttpTransport.SendWithCallbacks(ServiceRequestType.UploadUserFile, temp.WriteRequest, temp.ReadResponse, true).Result;
    }

    public static ServiceResult DownloadUserFile(string username, string password, string python, AppCore.ServerPath spath, string filename, out AppCore.UserFileRequest response)
    {
        AppCore.UserFileRequest temp = new AppCore.UserFileRequest();
        temp.UserName = username;
        temp.Password = password;
        temp.DeviceId = python;
        temp.Folder = spath;
        temp.FileName = filename;

        response = temp;

        if (IsOffline)
        {
            return NoResponseFromServer(StringTable.Lookup(253955));
        }

        return HttpTransport.SendWithCallbacks(ServiceRequestType.DownloadUserFile, temp.WriteRequest, temp.ReadResponse, true).Result;
    }

    /// <summary>
    /// Passes null as the reader, so nothing from the reply is applied to temp; only the result
    /// code matters.
    /// </summary>
    public static ServiceResult DeleteUserFile(string username, string password, string python, AppCore.ServerPath spath, string filename, out AppCore.UserFileRequest response)
    {
        AppCore.UserFileRequest temp = new AppCore.UserFileRequest();
        temp.UserName = username;
        temp.Password = password;
        temp.DeviceId = python;
        temp.Folder = spath;
        temp.FileName = filename;

        response = temp;

        if (IsOffline)
        {
            return NoResponseFromServer(StringTable.Lookup(253955));
        }

        return HttpTransport.SendWithCallbacks(ServiceRequestType.DeleteUserFile, temp.WriteRequest, null, true).Result;
    }

    /// <summary>
    /// On the network path, a result other than Accepted resets response to null. On the offline
    /// path, response keeps the new profile that holds only the MAC address.
    /// </summary>
    public static ServiceResult GetDevice(string deviceid, out DeviceProfile response)
    {
        DeviceProfile temp = new DeviceProfile();
        temp.MacAddress = deviceid;

        response = temp;

        if (IsOffline)
        {
            return NoResponseFromServer(StringTable.Lookup(253972));
        }

        ApiResponse request = HttpTransport.SendWithCallbacks(ServiceRequestType.DeviceGet, temp.AddIdentity, temp.ApplyItems, true);
        if (request.Result != ServiceResult.Accepted)
        {
            response = null;
        }

        return request.Result;
    }

    /// <summary>
    /// Starts from DeviceProfile.Create and sends AddFields rather than AddIdentity. As in
    /// GetDevice, response becomes null on a non-Accepted network result but not on the offline
    /// return.
    /// </summary>
    public static ServiceResult RegisterDevice(out DeviceProfile response)
    {
        DeviceProfile temp = DeviceProfile.Create();

        response = temp;

        if (IsOffline)
        {
            return NoResponseFromServer(StringTable.Lookup(254064));
        }

        ApiResponse request = HttpTransport.SendWithCallbacks(ServiceRequestType.DeviceRegister, temp.AddFields, temp.ApplyItems, true);
        if (request.Result != ServiceResult.Accepted)
        {
            response = null;
        }

        return request.Result;
    }

    /// <summary>
    /// Reply fields are applied to the caller's profile in place, so response must be non-null when
    /// online.
    /// </summary>
    public static ServiceResult UpdateDevice(DeviceProfile response)
    {
        if (IsOffline)
        {
            return NoResponseFromServer(StringTable.Lookup(254016));
        }

        return HttpTransport.SendWithCallbacks(ServiceRequestType.DeviceUpdate, response.AddFields, response.ApplyItems, true).Result;
    }

    // account

    public static ServiceResult CheckUserExists(string email)
    {
        // Sends only the basic fields of a throwaway record holding email. RegisterUser reads
        // Accepted as "account exists", and RequestPasswordReset needs Accepted before it
        // continues.
        if (IsOffline)
        {
            return NoResponseFromServer(StringTable.Lookup(254042));
        }

        SessionRecord response = new SessionRecord
        {
            Name = email,
        };

        return HttpTransport.SendWithCallbacks(ServiceRequestType.UserExists, response.SaveBasic, response.LoadFields, true).Result;
    }

    /// <summary>
    /// Wraps the credentials in a fresh SessionRecord, so a successful login marks that new record,
    /// not any record the caller already holds.
    /// </summary>
    public static SessionInfo Login(string email, string password, string comment)
    {
        return PerformLogin(new SessionRecord
        {
            Name = email,
            Key = password,
            Comment = comment,
        });
    }

    /// <summary>
    /// Returns the SessionInfo without any network call when it is not IsReady. Offline, it shows
    /// the message and applies CommunicationsFailed with no record. Otherwise the login reply
    /// decides the state: on Accepted the record is marked active and enabled and passed to
    /// ApplyState, and on any other result null is passed.
    /// </summary>
    public static SessionInfo PerformLogin(SessionRecord response)
    {
        SessionInfo subscription = new SessionInfo(response.Name, response.Key, response.Comment);
        if (!subscription.IsReady)
        {
            return subscription;
        }

        if (IsOffline)
        {
            NoResponseFromServer(StringTable.Lookup(254128));
            subscription.ApplyState(ServiceResult.CommunicationsFailed, false, null);
            return subscription;
        }

        // Stays false unless the reply carries an error code that differs from the first table
        // code checked below.
        bool generalCommunicationsFailure = false;

        ApiResponse request = HttpTransport.SendWithCallbacks(ServiceRequestType.UserLogin, response.SaveExtended, response.LoadFields, true);
        if (request.Result == ServiceResult.Accepted)
        {
            response.IsActive = true;
            response.IsEnabled = true;
        }
        else
        {
            // A missing code leaves the flag false, the first table code sets it false, and any
            // other code sets it true. A code equal to the second table code also marks the
            // SessionInfo dirty.
            if (request.ParsedResponse.Items.ContainsKey(JsonObject.ErrorCodeKey))
            {
                string error = request.ParsedResponse.Items[JsonObject.ErrorCodeKey];
                generalCommunicationsFailure = (error != StringTable.Lookup(254086));

                if (error == StringTable.Lookup(254099))
                {
                    subscription.IsDirty = true;
                }
            }

            // Only the local parameter is cleared, so ApplyState gets no record; the caller's
            // reference is untouched.
            response = null;
        }

        subscription.ApplyState(request.Result, generalCommunicationsFailure, response);

        return subscription;
    }

    /// <summary>
    /// Returns Rejected only when the existence check answers Accepted. Any other result, including
    /// CommunicationsFailed, lets registration go ahead with the full field set.
    /// </summary>
    public static ServiceResult RegisterUser(SessionRecord response)
    {
        if (IsOffline)
        {
            return NoResponseFromServer(StringTable.Lookup(254180));
        }

        if (CheckUserExists(response.Name) == ServiceResult.Accepted)
        {
            return ServiceResult.Rejected;
        }

        ApiResponse request = HttpTransport.SendWithCallbacks(ServiceRequestType.UserRegister, response.SaveFull, response.LoadFields, true);
        if (request.Result == ServiceResult.Accepted)
        {
            response.IsActive = true;
            response.IsEnabled = true;
        }

        return request.Result;
    }

    /// <summary>
    /// Reduces PerformLogin to a code: HasOwner gives Accepted, otherwise IsOperable gives
    /// CommunicationsFailed, and anything else gives Rejected.
    /// </summary>
    public static ServiceResult ValidateLogin(SessionRecord response)
    {
        SessionInfo subscription = PerformLogin(response);
        if (subscription.HasOwner)
        {
            return ServiceResult.Accepted;
        }

        if (subscription.IsOperable)
        {
            return ServiceResult.CommunicationsFailed;
        }

        return ServiceResult.Rejected;
    }

    /// <summary>
    /// A null record counts as Accepted with no network call. A record not yet active must first
    /// pass a fresh Login, which does not set IsActive on this record. The update then goes through
    /// SendWithCallbacks, where PostJson may return the cached reply for an identical body.
    /// </summary>
    public static ServiceResult UpdateUser(SessionRecord response)
    {
        if (response == null)
        {
            return ServiceResult.Accepted;
        }

        if (IsOffline)
        {
            return NoResponseFromServer(StringTable.Lookup(254206));
        }

        if ((!response.IsActive) && (!Login(response.Name, response.Key, response.Comment).HasOwner))
        {
            return ServiceResult.Rejected;
        }

        return HttpTransport.SendWithCallbacks(ServiceRequestType.UserUpdate, response.SaveFull, response.LoadFields, true).Result;
    }

    public static ServiceResult RequestPasswordReset(string email)
    {
        if (IsOffline)
        {
            return NoResponseFromServer(StringTable.Lookup(254162));
        }

        {
            // Scoped block: an unknown or unreachable email returns the check's own result
            // unchanged.
            ServiceResult result = CheckUserExists(email);
            if (result != ServiceResult.Accepted)
            {
                return result;
            }
        }

        SessionRecord response = new SessionRecord
        {
            Name = email,
        };

        return HttpTransport.SendWithCallbacks(ServiceRequestType.UserPasswordReset, response.SaveFull, response.LoadFields, true).Result;
    }

    /// <summary>
    /// Builds the request from the current credentials plus the new password. Key is replaced only
    /// on Accepted, so on failure the record keeps the old password.
    /// </summary>
    public static ServiceResult ChangePassword(SessionRecord response, string newPassword)
    {
        if (IsOffline)
        {
            return NoResponseFromServer(StringTable.Lookup(254766));
        }

        JsonObject jsonObject = new JsonObject();
        response.SaveExtended(jsonObject);
        jsonObject.Add(StringTable.Lookup(254723), newPassword);

        ApiResponse request = HttpTransport.PostJson(ServiceRequestType.UserPasswordChange, jsonObject);
        if (request.Result == ServiceResult.Accepted)
        {
            response.Key = newPassword;
        }

        return request.Result;
    }

    /// <summary>
    /// Name changes only on Accepted. Since LocalFileStore keys user files by Name, a later
    /// SaveUser writes to a file for the new address.
    /// </summary>
    public static ServiceResult ChangeEmail(SessionRecord response, string newEmail)
    {
        if (IsOffline)
        {
            return NoResponseFromServer(StringTable.Lookup(254735));
        }

        JsonObject temp = new JsonObject();
        response.SaveExtended(temp);
        temp.Add(StringTable.Lookup(254817), newEmail);

        ApiResponse request = HttpTransport.PostJson(ServiceRequestType.UserEmailChange, temp);
        if (request.Result == ServiceResult.Accepted)
        {
            response.Name = newEmail;
        }

        return request.Result;
    }

    /// <summary>
    /// Has no offline check. When there is no current profile, it uses a fallback table string as
    /// the user name. Any exception, including one raised while the result is read and parsed, is
    /// logged with subject and body and turned into Rejected.
    /// </summary>
    public static ServiceResult SendLog(string subject, string body)
    {
        ServiceResult result;

        try
        {
            SessionRecord userdata = SubscriptionManager.Instance.CurrentProfile;
            string username = (userdata != null) ? userdata.Name : StringTable.Lookup(254826);
            string macaddress = DeviceProfile.LoadMacAddress();

            JsonObject info = new JsonObject();
            info.Add(StringTable.Lookup(96401), username);
            info.Add(StringTable.Lookup(254846), macaddress);
            info.Add(StringTable.Lookup(254791), StringTable.Lookup(254799) + subject);
            info.Add(StringTable.Lookup(254838), body);

            result = HttpTransport.PostJson(ServiceRequestType.SendLog, info).Result;
        }

        catch (Exception e)
        {
            Log.Warn(StringTable.Lookup(254809), new object[] { subject, e.Message, body });
            result = ServiceResult.Rejected;
        }

        return result;
    }

    // subscribing

    public static ServiceResult RemoveDeviceSubscription(SessionRecord userinfo, DeviceProfile deviceresponse)
    {
        // Sends the user's fields, the identity of the device being removed, and this machine's
        // MAC address under a separate key, so the target device and the requesting machine can
        // differ.
        if (IsOffline)
        {
            return NoResponseFromServer(StringTable.Lookup(254180));
        }

        JsonObject response = new JsonObject();
        userinfo.SaveExtended(response);
        deviceresponse.AddIdentity(response);
        response.Add(StringTable.Lookup(254850), DeviceProfile.LoadMacAddress());

        return HttpTransport.PostJson(ServiceRequestType.SubscriptionRemoveDevice, response).Result;
    }

    /// <summary>
    /// Has no offline check and returns the whole ApiResponse, so callers can read ErrorMessage or
    /// the parsed reply as well as the result.
    /// </summary>
    public static ApiResponse SubmitActivationCode(SessionRecord userinfo, string code)
    {
        JsonObject response = new JsonObject();
        userinfo.SaveExtended(response);
        response.Add(StringTable.Lookup(254850), DeviceProfile.LoadMacAddress());
        response.Add(StringTable.Lookup(254864), code);

        return HttpTransport.PostJson(ServiceRequestType.SubmitActivationCode, response);
    }

    /// <summary>
    /// Sends only the user's extended fields and the device identity; PostJson adds the request
    /// type.
    /// </summary>
    public static ServiceResult AttachDeviceSubscription(SessionRecord userinfo, DeviceProfile deviceresponse)
    {
        if (IsOffline)
        {
            return NoResponseFromServer(StringTable.Lookup(254180));
        }

        JsonObject response = new JsonObject();
        userinfo.SaveExtended(response);
        deviceresponse.AddIdentity(response);

        return HttpTransport.PostJson(ServiceRequestType.SubscriptionAttachDevice, response).Result;
    }

    /// <summary>
    /// The guards run before the offline check, so they return Rejected even when offline: null
    /// records, a recipient whose Server exists but whose PrimaryRecord.aard is false, and a
    /// subscription with no Server. The request carries the recipient's name and key and the device
    /// MAC address. On Accepted the recipient record loads its fields from the reply.
    /// </summary>
    public static ServiceResult TransferSubscription(SessionRecord subscription, SessionRecord recipient, DeviceProfile deviceresponse)
    {
        if ((subscription == null) || (recipient == null))
        {
            return ServiceResult.Rejected;
        }

        if ((recipient.Server != null) && !recipient.Server.PrimaryRecord.aard)
        {
            return ServiceResult.Rejected;
        }

        if (subscription.Server == null)
        {
            return ServiceResult.Rejected;
        }

        if (IsOffline)
        {
            return NoResponseFromServer(StringTable.Lookup(254180));
        }

        JsonObject response = new JsonObject();
        subscription.SaveExtended(response);
        response.Add(StringTable.Lookup(254879), recipient.Name);
        response.Add(StringTable.Lookup(254952), recipient.Key);
        response.Add(StringTable.Lookup(96475), deviceresponse.MacAddress);

        ApiResponse result = HttpTransport.PostJson(ServiceRequestType.SubscriptionTransfer, response);
        if (result.Result == ServiceResult.Accepted)
        {
            recipient.LoadFields(result.ParsedResponse);
        }

        return result.Result;
    }

    /// <summary>
    /// error is set to null first so it is assigned on every path. Only the network path fills it
    /// from the reply's ErrorMessage. The purchase age in days is sent as text, next to its
    /// Secondary and Primary values.
    /// </summary>
    public static ServiceResult ValidatePurchase(SessionRecord subscription, DeviceProfile deviceresponse, PackageEntry.Marker2 purchase, out string error)
    {
        error = null;

        if (subscription == null)
        {
            return ServiceResult.Rejected;
        }

        if (IsOffline)
        {
            return NoResponseFromServer(StringTable.Lookup(254180));
        }

        JsonObject response = new JsonObject();
        subscription.SaveExtended(response);
        purchase.Owner.FillJson(response);
        deviceresponse.AddIdentity(response);
        response.Add(StringTable.Lookup(254922), purchase.GetAgeDays().ToString());
        response.Add(StringTable.Lookup(254914), purchase.Secondary);
        response.Add(StringTable.Lookup(254964), purchase.Primary);

        ApiResponse result = HttpTransport.PostJson(ServiceRequestType.PurchaseValidate, response);
        error = result.ErrorMessage;

        return result.Result;
    }

    /// <summary>
    /// Identifies the device by SubscriptionManager's DeviceId rather than by a DeviceProfile.
    /// </summary>
    public static ServiceResult ApprovePurchase(SessionRecord subscription, PackageEntry request)
    {
        if (subscription == null)
        {
            return ServiceResult.Rejected;
        }

        if (IsOffline)
        {
            return NoResponseFromServer(StringTable.Lookup(254180));
        }

        JsonObject response = new JsonObject();
        subscription.SaveExtended(response);
        request.FillJson(response);
        response.Add(StringTable.Lookup(254846), SubscriptionManager.Instance.DeviceId);

        return HttpTransport.PostJson(ServiceRequestType.PurchaseApprove, response).Result;
    }

    // user reports an issue

    public static ServiceResult ReportError(SessionRecord subscription, string report)
    {
        // A null subscription is Rejected before the offline check.
        if (subscription == null)
        {
            return ServiceResult.Rejected;
        }

        if (IsOffline)
        {
            return NoResponseFromServer(StringTable.Lookup(254180));
        }

        JsonObject response = new JsonObject();
        subscription.SaveExtended(response);
        response.Add(StringTable.Lookup(254940), report);

        return HttpTransport.PostJson(ServiceRequestType.ErrorReport, response).Result;
    }

    public static bool IsValidAccount(string email, string password)
    {
        // The password is checked first, and both checks must pass.
        if (!IsValidPassword(password))
        {
            return false;
        }

        return IsValidEmail(email);
    }

    /// <summary>
    /// Any non-null string of four or more characters passes; its content is not checked.
    /// </summary>
    public static bool IsValidPassword(string password)
    {
        if (password == null)
        {
            return false;
        }

        if (password.Length < 4)
        {
            return false;
        }

        return true;
    }

    public static bool IsValidEmail(string emailAddress)
    {
        if ((emailAddress == null) || (emailAddress.Length < 7))
        {
            return false;
        }

        int p2AtDot = emailAddress.IndexOf('@');
        // IndexOf gives -1 when '@' is absent, so this single test rejects both a missing '@' and
        // a leading one.
        if (p2AtDot < 1)
        {
            return false;
        }

        int p1DotStart = emailAddress.LastIndexOf('.');
        int lastCheck = emailAddress.Length - 3;

        // A '.' cannot share the '@' index, so this also rejects an address with no '.' at all
        // (-1).
        if (p1DotStart < p2AtDot)
        {
            return false;
        }

        if (p1DotStart > lastCheck)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Wraps the raw reply text. ParsedResponse parses it once on first access, and Result and
    /// ErrorMessage are worked out together on the first read of either. Assigning Result
    /// beforehand makes EnsureResult return at once, so ErrorMessage then stays null while the
    /// error text is still reachable through ParsedResponse.
    /// </summary>
    internal class ApiResponse
    {
        public readonly string RawResponse;
        public ServiceResult? ResultCode;
        string errorMessage;
        JsonObject parsedResponse;

        public bool IsAccepted
        {
            get { return Result == ServiceResult.Accepted; }
        }

        public ServiceResult Result
        {
            get
            {
                EnsureResult();
                return ResultCode.Value;
            }
            set { ResultCode = value; }
        }

        public string ErrorMessage
        {
            get
            {
                EnsureResult();
                return errorMessage;
            }
        }

        /// <summary>
        /// Read only when ParsedResponse is first built; changing it afterward has no effect.
        /// </summary>
        public bool LenientParsing = true;

        public ApiResponse(string rawResponse)
        {
            RawResponse = rawResponse;
        }

        public override string ToString()
        {
            return StringTable.Lookup(5075) + RawResponse + StringTable.Lookup(36248);
        }

        /// <summary>
        /// The reply holds only ErrorKey. When Result is read, EnsureResult therefore falls back to
        /// Rejected, and ErrorMessage becomes the fallback table text, a separator, then message.
        /// </summary>
        public static ApiResponse CreateError(string message)
        {
            JsonObject jsonObject = new JsonObject();
            jsonObject.Add(JsonObject.ErrorKey, message);

            return new ApiResponse(jsonObject.ToJsonString(true));
        }

        void EnsureResult()
        {
            if (ResultCode.HasValue)
            {
                return;
            }

            string result;
            if (ParsedResponse.TryGetValue(ResultKey, out result))
            {
                // The result text is parsed by name into a ServiceResult.
                ResultCode = (ServiceResult)Enums.Parse(typeof(ServiceResult), result);
            }
            else
            {
                ResultCode = ServiceResult.Rejected;
                errorMessage = StringTable.Lookup(254505);
            }

            string error;
            // The error text is added even when a result key was found. It is joined after any
            // fallback message instead of replacing it.
            if (ParsedResponse.TryGetValue(JsonObject.ErrorKey, out error))
            {
                if (string.IsNullOrEmpty(errorMessage))
                {
                    errorMessage = error;
                }
                else
                {
                    errorMessage = errorMessage + StringTable.Lookup(35801) + error;
                }
            }
        }

        public JsonObject ParsedResponse
        {
            get
            {
                if (parsedResponse == null)
                {
                    parsedResponse = JsonObject.CreateFromJsonString(RawResponse, LenientParsing);
                }

                return parsedResponse;
            }
        }

        /// <summary>
        /// Both keys are looked up once when the type initializes. PostJson writes RequestKey, and
        /// EnsureResult reads ResultKey.
        /// </summary>
        public static readonly string RequestKey = StringTable.Lookup(254488);
        public static readonly string ResultKey = StringTable.Lookup(254565);
    }

    /// <summary>
    /// Keeps one text file per user, named from the email, and one per device, named from the udid,
    /// under directories that the static constructor builds and creates.
    /// </summary>
    internal static class LocalFileStore
    {
        static string cacheDirHolder;
        static string cacheUserDir;
        static string cacheDeviceDir;
        static string cacheResourcesDir;

        public static bool UserFileExists(string email)
        {
            try
            {
                // Building the path first makes a null email throw inside the try, which returns
                // false. A file that fails to load also counts as absent.
                GetSubscriptionFilepathForEmail(email);
                return LoadUser(email) != null;
            }

            catch (Exception e)
            {
                Log.Error(StringTable.Lookup(254579), new object[] { e });
                return false;
            }
        }

        public static SessionRecord LoadUser(string email)
        {
            try
            {
                string filepath = GetSubscriptionFilepathForEmail(email);
                if (File.Exists(filepath))
                {
                    // A null load result is removed here as well as in ReadFile. File.Delete does
                    // not throw when the file is already gone.
                    SessionRecord result = ReadFile<SessionRecord>(filepath, SessionRecord.Load);
                    if (result == null)
                    {
                        File.Delete(filepath);
                    }

                    return result;
                }
            }

            catch (Exception e)
            {
                Log.Error(StringTable.Lookup(254554), new object[] { e });
            }

            return null;
        }

        public static void SaveUser(SessionRecord response)
        {
            // OpenWriter logs and swallows open failures, but an exception thrown by the record's
            // Save reaches the caller. A null Name throws while the path is built.
            WriteFile(GetSubscriptionFilepathForEmail(response.Name), response.Save);
        }

        public static DeviceProfile LoadDevice(string udid)
        {
            try
            {
                string filepath = GetDeviceFilepathForUDID(udid);
                if (File.Exists(filepath))
                {
                    // Loader failures and null results are handled inside ReadFile, which also
                    // deletes a file whose loader returned null.
                    return ReadFile<DeviceProfile>(filepath, DeviceProfile.Load);
                }
            }

            catch (Exception e)
            {
                Log.Error(StringTable.Lookup(254655), new object[] { e });
            }

            return null;
        }

        public static void SaveDevice(DeviceProfile response)
        {
            WriteFile(GetDeviceFilepathForUDID(response.MacAddress), response.Save);
        }

        static string GetSubscriptionFilepathForEmail(string email)
        {
            // One table string in the email is replaced by another, and a shared table suffix is
            // added to form the file name.
            string filename = email.Replace(StringTable.Lookup(52422), StringTable.Lookup(254695));
            return cacheUserDir + filename + StringTable.Lookup(112458);
        }

        static string GetDeviceFilepathForUDID(string udid)
        {
            return cacheDeviceDir + udid + StringTable.Lookup(112458);
        }

        /// <summary>
        /// Returns null for a missing or unopenable file, for a loader that returns null, or for
        /// any exception; only the null-loader case deletes the file. The reader is closed before
        /// the delete so this reader no longer holds the file open, and the finally block closes it
        /// again on every path.
        /// </summary>
        internal static T ReadFile<T>(string filepath, Func<TextReader, T> load) where T : class
        {
            TextReader reader = null;

            try
            {
                reader = OpenReader(filepath);
                if (reader == null)
                {
                    return null;
                }

                T result = load.Invoke(reader);
                if (result == null)
                {
                    reader.Close();
                    File.Delete(filepath);
                }

                return result;
            }

            catch (Exception e)
            {
                Log.Error(StringTable.Lookup(254700), new object[] { filepath, load, e });
                return null;
            }

            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
            }
        }

        static TextReader OpenReader(string filepath)
        {
            if (File.Exists(filepath))
            {
                try
                {
                    // Opening can still fail after the existence check, for example through access
                    // rights or removal in between, so that case is logged and yields null.
                    return new StreamReader(filepath);
                }

                catch (Exception e)
                {
                    Log.Error(StringTable.Lookup(257321), new object[] { filepath, e });
                }
            }

            return null;
        }

        /// <summary>
        /// Sends the save output into builder instead of a file; the StringWriter appends to the
        /// builder it is given.
        /// </summary>
        internal static void WriteToBuilder(StringBuilder builder, Action<TextWriter> save)
        {
            StringWriter writer = new StringWriter(builder);
            save.Invoke(writer);
            writer.Close();
        }

        /// <summary>
        /// Writes nothing when the file cannot be opened. An exception from save propagates to the
        /// caller.
        /// </summary>
        internal static void WriteFile(string filepath, Action<TextWriter> save)
        {
            TextWriter writer = OpenWriter(filepath);
            if (writer != null)
            {
                save.Invoke(writer);
                writer.Close();
            }
        }

        static TextWriter OpenWriter(string filepath)
        {
            try
            {
                // Passing false for append overwrites any existing file. A missing directory
                // throws here and is logged.
                return new StreamWriter(filepath, false);
            }

            catch (Exception e)
            {
                Log.Error(StringTable.Lookup(257382), new object[] { filepath, e });
            }

            return null;
        }

        public static void DeleteUser(string email)
        {
            // Null or empty keys are ignored, so no path is built from them.
            if (string.IsNullOrEmpty(email))
            {
                return;
            }

            File.Delete(GetSubscriptionFilepathForEmail(email));
        }

        public static void DeleteDevice(string udid)
        {
            if (string.IsNullOrEmpty(udid))
            {
                return;
            }

            File.Delete(GetDeviceFilepathForUDID(udid));
        }

        /// <summary>
        /// Runs on first use of LocalFileStore, so that first use also creates the directories and
        /// may copy the seed files. The user directory and cacheDir are the same path.
        /// </summary>
        static LocalFileStore()
        {
            cacheDirHolder = CacheStore.CacheDirectory + StringTable.Lookup(32733);
            string cacheDir = cacheDirHolder + StringTable.Lookup(13176);
            cacheUserDir = cacheDir;
            cacheDeviceDir = cacheDirHolder + StringTable.Lookup(257443);
            cacheResourcesDir = cacheUserDir + StringTable.Lookup(257452);
            SetupCacheCopy();
        }

        public static void RefreshResources()
        {
            // Copying happens only when the user directory is missing, so after that directory is
            // deleted, calling this recreates it and copies the seed files again.
            SetupCacheCopy();
        }

        /// <summary>
        /// Makes sure the root and device directories exist, then stops if the user directory
        /// already exists. The seed files are copied only when the user directory is newly made and
        /// the first source file exists. The second file is copied only after the first, and
        /// File.Copy throws if it is absent.
        /// </summary>
        static void SetupCacheCopy()
        {
            SetupCacheIfNecessaryForPath(cacheDirHolder);
            SetupCacheIfNecessaryForPath(cacheDeviceDir);

            if (Directory.Exists(cacheUserDir))
            {
                return;
            }

            SetupCacheIfNecessaryForPath(cacheUserDir);

            string sourceResourceDir = Constants.ResourcesDir + StringTable.Lookup(257469);
            string resourceFilename = StringTable.Lookup(257420);
            string firstFilename = StringTable.Lookup(379) + resourceFilename;
            string secondFilename = StringTable.Lookup(28830) + resourceFilename;

            if (!File.Exists(sourceResourceDir + firstFilename))
            {
                return;
            }

            File.Copy(sourceResourceDir + firstFilename, cacheUserDir + firstFilename, true);

            File.Copy(sourceResourceDir + secondFilename, cacheUserDir + secondFilename, true);
        }

        /// <summary>
        /// Returns false when creation fails; the callers shown ignore the result.
        /// </summary>
        static bool SetupCacheIfNecessaryForPath(string path)
        {
            bool result;
            if (Directory.Exists(path))
            {
                return true;
            }

            try
            {
                Directory.CreateDirectory(path);
                result = true;
            }

            catch (Exception)
            {
                result = false;
            }

            return result;
        }
    }

    internal static class HttpTransport
    {
        public static bool IsRequestInFlight;
        /// <summary>
        /// Together with lastUserUpdateResponse, this lets an identical UserUpdate body be answered
        /// from memory. PostJson records the body, and SendWithCallbacks records the accepted
        /// reply.
        /// </summary>
        static string lastUserUpdateRequest;
        static ApiResponse lastUserUpdateResponse;

        /// <summary>
        /// writeRequest fills a new JsonObject, and the reply is passed to readResponse. Any
        /// exception, including one thrown by either callback, becomes an error response that
        /// resolves to Rejected.
        /// </summary>
        public static ApiResponse SendWithCallbacks(ServiceRequestType text, Action<JsonObject> writeRequest, Action<JsonObject> readResponse, bool skipReadOnFailure)
        {
            try
            {
                JsonObject request = new JsonObject();
                writeRequest.Invoke(request);

                ApiResponse response = PostJson(text, request);

                if (text == ServiceRequestType.UserUpdate)
                {
                    // A non-accepted UserUpdate clears the cached reply, so the next identical
                    // body goes back to the server.
                    lastUserUpdateResponse = response.IsAccepted ? response : null;
                }

                // With skipReadOnFailure true, which every caller here passes, the reader runs
                // only on Accepted; with false it runs on any result.
                if ((response != null) && (response.IsAccepted || !skipReadOnFailure) && (readResponse != null))
                {
                    readResponse.Invoke(response.ParsedResponse);
                }

                return response;
            }

            catch (Exception e)
            {
                Log.Error(StringTable.Lookup(257438), new object[] { text, e });
                return ApiResponse.CreateError(StringTable.Lookup(4942) + e.ToString());
            }
        }

        /// <summary>
        /// Modifies the caller's JsonObject by adding the request-type key before serializing it.
        /// </summary>
        public static ApiResponse PostJson(ServiceRequestType text, JsonObject request)
        {
            string price = "";
            string uri = "";

            try
            {
                request.Add(ApiResponse.RequestKey, text.ToString());
                price = request.ToJsonString(true);

                if (text == ServiceRequestType.UserUpdate)
                {
                    // The body includes the credentials, so a cached reply is reused only when
                    // every field matches the last UserUpdate and that update was accepted.
                    if ((lastUserUpdateRequest == price) && (lastUserUpdateResponse != null))
                    {
                        return lastUserUpdateResponse;
                    }

                    lastUserUpdateRequest = price;
                }

                uri = string.Concat(new object[] { AppSettings.BaseDir, AppSettings.VersionFolder, StringTable.Lookup(257063), AppState.MapEventRouter.GetVersionString() });

                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(uri);
                webRequest.Method = StringTable.Lookup(4114);
                // Login gets a 3000 ms timeout; every other request type gets 7000 ms.
                webRequest.Timeout = (text == ServiceRequestType.UserLogin) ? 3000 : 7000;

                // The JSON is URL-encoded behind a table-string prefix. URL-encoded text is ASCII,
                // so that part's character count equals the bytes written for it.
                price = StringTable.Lookup(257048) + HttpUtility.UrlEncode(price);
                webRequest.ContentType = StringTable.Lookup(4174);
                webRequest.ContentLength = price.Length;

                // The callback is set process-wide, so it applies to every later HTTPS request in
                // the process. It accepts a certificate only when there are no policy errors.
                ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => errors == SslPolicyErrors.None;

                using (var requestStream = new StreamWriter(webRequest.GetRequestStream()))
                {
                    requestStream.Write(price);
                    requestStream.Flush();
                    requestStream.Close();
                }

                using (var webResponse = webRequest.GetResponse())
                using (var webStream = new StreamReader(webResponse.GetResponseStream()))
                {
                    price = webStream.ReadToEnd();
                    webStream.Close();
                    webResponse.Close();
                }

                // The reply is HTML-decoded before ApiResponse parses it as JSON.
                price = HttpUtility.HtmlDecode(price);
                return new ApiResponse(price);
            }

            catch (WebException e)
            {
                // price holds whatever the body had reached when the failure occurred: the JSON,
                // the encoded form, or partial reply text.
                Log.Warn(StringTable.Lookup(257054), new object[] { text, price.Length, e });

                ApiResponse temp1 = ApiResponse.CreateError(StringTable.Lookup(257193) + uri + StringTable.Lookup(257154) + price + StringTable.Lookup(257161) + e.ToString());
                // Forcing CommunicationsFailed is what RunWithRetry and the login checks treat as
                // a network problem, not a refusal.
                temp1.Result = ServiceResult.CommunicationsFailed;
                return temp1;
            }

            catch (Exception e)
            {
                Log.Error(StringTable.Lookup(257174), new object[] { price.Length, e });
                // Non-web exceptions produce an error response with no result key, so its Result
                // resolves to Rejected.
                return ApiResponse.CreateError(StringTable.Lookup(4942) + e.ToString());
            }
        }
    }
}
