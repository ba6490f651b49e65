/*
 * A string-backed set of remedy kinds with value equality. Each static property builds a new
 * instance on every access, so compare instances with Equals or by Value, not with ==, which
 * compares references here.
 */
namespace Shared.Client.Logic.Components.ClientApps.Remedies
{
    public class RemedyType
    {
        private RemedyType(string value)
        {
            Value = value;
        }

        public string Value { get; }

        public static RemedyType DisplayMessage => new RemedyType("DisplayMessage");
        public static RemedyType Otp => new RemedyType("OtpAuthentication");
        public static RemedyType Password => new RemedyType("PasswordAuthentication");
        public static RemedyType Reason => new RemedyType("Reason");
        public static RemedyType Unknown => new RemedyType("Unknown");

        public bool IsDisplayMessage()
        {
            return Value == DisplayMessage.Value;
        }

        public static RemedyType GetRemedyType(Types.ClientAppRemedy appRemedy)
        {
            return GetRemedyType(appRemedy.Type);
        }

        /// <summary>
        /// Maps type names to instances: nameof yields "DisplayMessage" and "Reason", the other two
        /// names are written out, and any other string, including null, gives Unknown.
        /// </summary>
        public static RemedyType GetRemedyType(string type)
        {
            switch (type)
            {
                case nameof(DisplayMessage):
                    return DisplayMessage;
                case "OtpAuthentication":
                    return Otp;
                case nameof(Reason):
                    return Reason;
                case "PasswordAuthentication":
                    return Password;
                default:
                    return Unknown;
            }
        }

        public override bool Equals(object obj)
        {
            var objAsRemedyType = obj as RemedyType;
            return objAsRemedyType != null && objAsRemedyType.Value == Value;
        }

        public override int GetHashCode()
        {
            return Value != null ? Value.GetHashCode() : 0;
        }
    }
}
