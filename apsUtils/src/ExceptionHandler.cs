using System;
using System.Runtime.Serialization;
using System.Globalization;
using System.Windows;
using ssEVENTLOGLib;
namespace apsUtils
{
    /// <summary>
    /// A user-defined exception class that stores the following debugging information. 
    /// <para>The ID of errors.</para>
    /// <para>The associated Assembly name of the error.</para>
    /// <para>The detailed error information.</para>
    /// </summary>
    [Serializable]
    public class CCustomException : Exception
    {
        /// <summary>
        /// Size of the parameter array created by the constructors that take no parameters; its
        /// entries start as null.
        /// </summary>
        private const int ParametersNumber = 5;

        /// <summary>
        /// The ID of errors.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields")]
        public uint ErrorID;
        /// <summary>
        /// The detailed error information.
        /// </summary>
        public string exMessage;
        /// <summary>
        /// Denotes the associated Assembly name of the error.
        /// </summary>
        public string exSource;
        /// <summary>
        /// The parameters of the detailed error information.
        /// </summary>
        public string[] exParameter;


        #region CreateExceptions
        /// <summary>
        /// Creates a new instance of the CCustomException class.
        /// </summary>
        public CCustomException()
        {
            ErrorID = 0;
            exMessage = string.Empty;
            this.exSource = string.Empty;
            this.exParameter = new string[ParametersNumber];
        }

        /// <summary>
        /// Creates a new instance of the CCustomException class. 
        /// </summary>
        /// <param name="_message">the detailed information of the error on the STRENGTH.</param>
        public CCustomException(string _message)
            : base(_message)
        {
            ErrorID = 0;
            exMessage = _message;
            this.exSource = string.Empty;
            this.exParameter = new string[ParametersNumber];
        }

        /// <summary>
        /// Creates a new instance of the CCustomException class.
        /// </summary>
        /// <param name="_message">the detailed information of the error on the STRENGTH.</param>
        /// <param name="innerException">a Exception object that is the cause of this instance.if innerException
        /// is not null then the current exception is raised in a catch block that
        /// is handling innerException . </param>
        public CCustomException(string _message, Exception innerException)
            : base(_message, innerException)
        {
            ErrorID = 0;
            exMessage = _message;
            this.exSource = string.Empty;
            this.exParameter = new string[ParametersNumber];
        }

        /// <summary>
        /// Creates a new instance of the CCustomException class
        /// </summary>
        /// <param name="errorId">the ID of the error.</param>
        /// <param name="_source">the associated Assembly name of the error.</param>
        /// <param name="_message">the detailed information of the error on the STRENGTH.</param>
        public CCustomException(uint errorId, string _source, string _message)
            : base(_message)
        {
            ErrorID = errorId;
            this.exSource = _source;
            this.exMessage = _message;
            this.exParameter = new string[ParametersNumber];
        }

        /// <summary>
        /// Creates a new instance of the CCustomException class
        /// </summary>
        /// <param name="errorId">the ID of the error.</param>
        /// <param name="_source">the associated Assembly name of the error.</param>
        /// <param name="_message">the detailed information of the error on the STRENGTH.</param>
        /// <param name="_parameter">the parameters of the detailed information of the error on the STRENGTH.</param>
        public CCustomException(uint errorId, string _source, string _message, string[] _parameter)
            : base(_message)
        {
            ErrorID = errorId;
            this.exSource = _source;
            this.exMessage = _message;
            // The caller's array reference is stored as given and may be null.
            this.exParameter = _parameter;
        }
        #endregion
        #region Serializable

        /// <summary>
        /// Creates a new instance of the CCustomException class
        /// </summary>
        /// <param name="info">Keeps serialize information</param>
        /// <param name="context">Keeps serialize context</param>
        protected CCustomException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // The names read here must match the ones written in GetObjectData, or deserializing
            // throws SerializationException.
            this.ErrorID = info.GetUInt32("ErrorID");
            this.exSource = info.GetString("exSource");
            this.exMessage = info.GetString("exMessage");
            this.exParameter = (string[])info.GetValue("exParameter", typeof(string[]));
        }

        /// <summary>
        /// Sets the SerializationInfo object to the parameter information and additional exception information.
        /// </summary>
        /// <param name="info">Keeps serialize information</param>
        /// <param name="context">Keeps serialize context</param>
        public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info,
                                            System.Runtime.Serialization.StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("ErrorID", this.ErrorID);
            info.AddValue("exSource", this.exSource);
            info.AddValue("exMessage", this.exMessage);
            info.AddValue("exParameter", this.exParameter);
        }

        /// <summary>
        /// Calling it determine whether the parameter 'ex' is a CCustomException class. 
        /// </summary>
        /// <param name="ex">the exception need to be determine</param>
        /// <returns>true:the parameter 'ex' is a CCustomException class.</returns>
        public static bool IsCCustomException(Exception ex)
        {
            // Also returns true for types derived from CCustomException.
            if (ex is CCustomException)
                return true;
            else
                return false;
        }
        #endregion

        #region STRENGTH Exception Memberss
        /// <summary>
        /// The StackTrace of the error.
        /// </summary>
        public override string StackTrace
        {
            get
            {
                return base.StackTrace;
            }
        }
        /// <summary>
        /// A collection of key/value pairs that provide additional user-defined information about the exception.
        /// </summary>
        public override System.Collections.IDictionary Data
        {
            get
            {
                return base.Data;
            }
        }
        /// <summary>
        /// the detailed information of the STRENGTH error.
        /// </summary>
        public override string Message
        {
            get
            {
                // Returns exMessage rather than the base message, so whatever the constructors or
                // callers put in that field is what Message shows. The parameterless constructor
                // leaves it as an empty string.
                return exMessage;
            }
        }
        /// <summary>
        /// the associated Assembly name of the STRENGTH error.
        /// </summary>
        public override string Source
        {
            get
            {
                return exSource;
            }
            // Setting Source writes exSource, so Source and ToString stay consistent.
            set
            {
                this.exSource = value;
            }

        }
        /// <summary>
        /// To string the CCustomException class.
        /// </summary>
        /// <returns>the string of the CCustomException class</returns>
        public override string ToString()
        {
            // Omits the exception type and any inner exception.
            return (exSource + "\r\n" + exMessage + "\r\n" + StackTrace);
        }
        #endregion

    }

    /// <summary>
    /// Logs exceptions through ILogApplicationError and can also show them in a message box. Both
    /// ProcessErrorMsg overloads swallow their own failures, so neither throws into the caller.
    /// </summary>
    public class CustomExceptionHandler : IDisposable
    {
        /// <summary>
        /// The Delegate to display Message  box
        /// </summary>
        public delegate MessageBoxResult InvokeProxy(Window owner, String message,
                                            String title, MessageBoxButton buttons, MessageBoxImage image);

        private ILogApplicationError logApplicationError;

        public CustomExceptionHandler()
        {
            logApplicationError = new CLogApplicationError(Constant.STREVENTRESOURCENAME, Constant.STREVENTRESOURCENAME);
        }

        ~CustomExceptionHandler()
        {
            this.Dispose();
        }

        /// <summary>
        /// Creates a new instance of the CustomExceptionHandler class.
        /// </summary>
        /// <param name="product">the product name</param>
        /// <param name="logName">the log section's name. usually is the product name. for example, CPS, FDU, RCDU</param> 
        public CustomExceptionHandler(string product, string logName)
        {
            this.logApplicationError = new CLogApplicationError(product, logName);
        }

        /// <summary>
        /// To process async exception at Just log (not display) mode
        /// </summary>
        /// <param name="ex"></param>
        public void ProcessErrorMsg(Exception ex)
        {
            try
            {
                // Exceptions that are not CCustomException are logged under HRESULT.UNKNOWN.
                UInt32 dwErrorID = (UInt32)(HRESULT.UNKNOWN);
                CCustomException CustomException = ex as CCustomException;
                if (CustomException != null)
                {
                    dwErrorID = CustomException.ErrorID;
                }

                this.logApplicationError.LogApplicationError(dwErrorID, ex);
            }
            catch
            {
                //here should not throw exception elsewhere it calling exception
            }
        }

        /// <summary>
        /// To process exception with message box pop up if necessary
        /// </summary>
        /// <param name="ex">Exception</param>
        /// <param name="hasMessageBox">Whether display popup window</param>
        /// <param name="owner">Owner window of the popup</param>
        public void ProcessErrorMsg(Exception ex, bool hasMessageBox, Window owner)
        {
            try
            {
                // Set only for a CCustomException. It decides between the resource text keyed by
                // the error ID and the raw ex.Message.
                Boolean isCustomException = false;
                UInt32 dwErrorID = (UInt32)(HRESULT.UNKNOWN);
                CCustomException CustomException = ex as CCustomException;
                if (CustomException != null)
                {
                    dwErrorID = CustomException.ErrorID;
                    isCustomException = true;
                }

                logApplicationError.LogApplicationError(dwErrorID, ex);
                if (hasMessageBox)
                {
                    InvokeProxy showMessageBox = new InvokeProxy(CustomMessageBox.Show);
                    string title = Utils.GetResourceString(Constant.MESSAGEBOX_TITLE);
                    string message = string.Empty;
                    if (isCustomException)
                    {
                        // The resource key is the HRESULT member name for the ID; an ID with no
                        // named member uses its number as the key. An empty lookup result falls
                        // back to the UNKNOWN text.
                        message = Utils.GetResourceString(((HRESULT)((int)dwErrorID)).ToString());
                        if (message == string.Empty)
                        {
                            message = Utils.GetResourceString(HRESULT.UNKNOWN.ToString());
                        }
                        else
                        {
                            // Parameters fill {0}, {1} and so on in the resource text. The default
                            // array holds five nulls, which format as empty strings; a null array
                            // leaves the text as it is. A placeholder
                            // beyond the array makes Format throw, and the UNKNOWN text is shown
                            // instead.
                            if (CustomException.exParameter != null && CustomException.exParameter.Length > 0)
                            {
                                try
                                {
                                    message = string.Format(CultureInfo.InvariantCulture, message, CustomException.exParameter);
                                }
                                catch
                                {
                                    message = Utils.GetResourceString(HRESULT.UNKNOWN.ToString());
                                }
                            }
                        }
                    }
                    else
                    {
                        message = ex.Message;
                    }
                    // Invoke is synchronous, so the calling thread, worker or UI, waits until the
                    // box is closed. Application.Current must exist for this call.
                    Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                                                         showMessageBox, owner, message, title,
                                                          MessageBoxButton.OK, MessageBoxImage.Hand);
                }

            }
            catch 
            {
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool IsDisposing)
        {
            if (IsDisposing)
                logApplicationError.Dispose();
        }
    }
}
