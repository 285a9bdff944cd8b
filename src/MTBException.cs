using System;

namespace ZENLELIO.MTB.Api
{
    /// <summary>
    /// Exception of the API: a message (formatted with its arguments when it holds {0}) and an
    /// error code.
    /// </summary>
    public class MTBException : Exception
    {
        #region Fields

        public MTBExceptionCode Code;
        public object[] Arguments;

        #endregion

        #region Constructors

        public MTBException(string message, MTBExceptionCode code)
            : base(message)
        {
            Code = code;
            Arguments = new object[0];
        }

        public MTBException(string message, MTBExceptionCode code, params object[] args)
            : base(FormatMessage(message, args))
        {
            Code = code;
            Arguments = args;
        }

        public MTBException(string message, MTBExceptionCode code, Exception innerException)
            : base(message, innerException)
        {
            Code = code;
            Arguments = new object[0];
        }

        public MTBException(string message, MTBExceptionCode code, Exception innerException, params object[] args)
            : base(FormatMessage(message, args), innerException)
        {
            Code = code;
            Arguments = args;
        }

        #endregion

        // The arguments go into the message only where it has a place for them.
        private static string FormatMessage(string message, object[] args)
        {
            if (message != null && args != null && args.Length > 0 && message.Contains("{0}"))
                return String.Format(message, args);
            return message;
        }
    }
}
