/*
 * Holds a user's account details, three license expiration dates and an error state, with a text
 * dump of them for display or logging. The constructor gives every string field except
 * ErrorDescription an empty value. The dates stay null until set, and ErrorCode starts as NoError
 * because it is the enum's zero value. Each property is a plain pass-through to a private backing
 * field, with no validation or change notification.
 */
using System;
using System.Text;

namespace lorriRo
{
    /// <summary>
    /// Defines a userlicense structure and its error states.
    /// </summary>
    public partial class UserLicense
    {
        /// <summary>
        /// The values are explicit, so they hold steady if stored or compared as integers. NoError
        /// must stay zero, because a new instance starts with that code without any assignment.
        /// </summary>
        public enum ULE
        {
            NoError = 0,
            OnlineAccountNotFound = 1,
            MultipleOnlineAccountsFound = 2,
            Other = 100,
            ExceptionThrown = 200,
        }

        /// <summary>
        /// Ten string properties are set to empty here. ErrorDescription is not, so it stays null
        /// until assigned. The nullable dates also stay null.
        /// </summary>
        public UserLicense()
        {
            this.UserName = "";
            this.FirstName = "";
            this.LastName = "";
            this.Address1 = "";
            this.Address2 = "";
            this.City = "";
            this.State = "";
            this.Zip = "";
            this.Phone = "";
            this.SerialNumber = "";
        }

        /// <summary>
        /// Builds one line per field, each a looked-up label followed by the value, and ends each
        /// line with a newline through AppendLine. ServerDateUTC is not included in the output.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(StringLookup.Lookup((int)0x5ce5)+this.UserName);
            sb.AppendLine(StringLookup.Lookup((int)0x5cef) + this.FirstName);
            sb.AppendLine(StringLookup.Lookup((int)0x5cfa) + this.LastName);
            sb.AppendLine(StringLookup.Lookup((int)0x5cc4) + this.Address1);
            sb.AppendLine(StringLookup.Lookup((int)0x5cce) + this.Address2);
            sb.AppendLine(StringLookup.Lookup((int)0x5cd8) + this.City);
            sb.AppendLine(StringLookup.Lookup((int)0x5cde) + this.State);
            sb.AppendLine(StringLookup.Lookup((int)0x5f25) + this.Zip);
            sb.AppendLine(StringLookup.Lookup((int)0x5f2a) + this.Phone);
            sb.AppendLine(StringLookup.Lookup((int)0x5f31) + this.SerialNumber);
            // The three expiration dates go through FormatDate, so a missing date shows a fixed
            // looked-up text instead of a blank.
            sb.AppendLine(StringLookup.Lookup((int)0x5f00) + FormatDate(this.VfrExpDate));
            sb.AppendLine(StringLookup.Lookup((int)0x5f0e) + FormatDate(this.IfrExpDate));
            sb.AppendLine(StringLookup.Lookup((int)0x5f1c) + FormatDate(this.BetaExpDate));
            sb.AppendLine(StringLookup.Lookup((int)0x5f6b) + this.ErrorCode.ToString());
            sb.AppendLine(StringLookup.Lookup((int)0x5f76) + this.ErrorDescription);
            return sb.ToString();
        }

        /// <summary>
        /// Helper to format nullable dates
        /// </summary>
        private string FormatDate(DateTime? dt)
        {
            if (dt.HasValue)
            {
                // ToShortDateString uses the current culture and does not convert between UTC and
                // local time. A stored UTC value therefore prints its UTC calendar date.
                return dt.Value.ToShortDateString();
            }
            // Reached only for a null date.
            return StringLookup.Lookup((int)0x5f48);
        }

        /// <summary>
        /// The setter accepts null, which would undo the empty default from the constructor;
        /// ToString then appends it as an empty value.
        /// </summary>
        public string UserName
        {
            get { return this.MUserName; }
            set { this.MUserName = value; }
        }
        private string MUserName;

        public string FirstName
        {
            get { return this.MFirstName; }
            set { this.MFirstName = value; }
        }
        private string MFirstName;

        public string LastName
        {
            get { return this.MLastName; }
            set { this.MLastName = value; }
        }
        private string MLastName;

        public string Address1
        {
            get { return this.MAddress1; }
            set { this.MAddress1 = value; }
        }
        private string MAddress1;

        public string Address2
        {
            get { return this.MAddress2; }
            set { this.MAddress2 = value; }
        }
        private string MAddress2;

        public string City
        {
            get { return this.MCity; }
            set { this.MCity = value; }
        }
        private string MCity;

        public string State
        {
            get { return this.MState; }
            set { this.MState = value; }
        }
        private string MState;

        public string Zip
        {
            get { return this.MZip; }
            set { this.MZip = value; }
        }
        private string MZip;

        public string Phone
        {
            get { return this.MPhone; }
            set { this.MPhone = value; }
        }
        private string MPhone;

        public string SerialNumber
        {
            get { return this.MSerialNumber; }
            set { this.MSerialNumber = value; }
        }
        private string MSerialNumber;

        /// <summary>
        /// Null means no date is set; ToString prints the placeholder for it through FormatDate.
        /// </summary>
        public DateTime? VfrExpDate         // dates as UTC
        {
            get { return this.MVfrExpDate; }
            set { this.MVfrExpDate = value; }
        }
        private DateTime? MVfrExpDate;

        public DateTime? IfrExpDate
        {
            get { return this.MIfrExpDate; }
            set { this.MIfrExpDate = value; }
        }
        private DateTime? MIfrExpDate;

        public DateTime? BetaExpDate
        {
            get { return this.MBetaExpDate; }
            set { this.MBetaExpDate = value; }
        }
        private DateTime? MBetaExpDate;

        public ULE ErrorCode
        {
            get { return this.MErrCode; }
            set { this.MErrCode = value; }
        }
        /// <summary>
        /// Starts as NoError (0), even though no assignment appears in the constructor.
        /// </summary>
        ULE MErrCode;

        public string ErrorDescription
        {
            get { return this.MErrDesc; }
            set { this.MErrDesc = value; }
        }
        /// <summary>
        /// Starts as null, because the constructor does not initialize it.
        /// </summary>
        string MErrDesc;

        /// <summary>
        /// Kept only as data: it is not set by the constructor and not printed by ToString.
        /// </summary>
        public DateTime? ServerDateUTC
        {
            get { return this.MServerUTC; }
            set { this.MServerUTC = value; }
        }
        DateTime? MServerUTC;

    }
}
