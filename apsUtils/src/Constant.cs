using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
namespace apsUtils
{
    public class Constant
    {
        /// <summary>
        /// max number of chars of sencity alias
        /// </summary>
        public const int MAX_ALIAS_LENGTH = 20;
        /// <summary>
        /// These are resource keys, not display text. MESSAGEBOX_TITLE is passed to
        /// Utils.GetResourceString for the error box title.
        /// </summary>
        public const string VERSION = "Version";
        public const string COPYRIGHT = "CopyRight";
        public const string MESSAGEBOX_TITLE = "MessageBoxTitle";
        public const string MSG_THEME_INVALID = "ThemeInvalid";
        public const string MSG_LOAD_RES_FAIL = "LoadResourceFail";

        #region Application Log Define

        /// <summary>
        /// The parameterless CustomExceptionHandler uses this as both the product and the log
        /// name.
        /// </summary>
        public const string STREVENTRESOURCENAME = "APS";
        public const string STRREGPATHERRORLEVEL = @"Software\Pritatro Solutions\APS";
        public const string STRERRORLOGLEVEL = "ErrorLogLevel";
        public const string STRGETERRORLOGLEVELFROMREGISTRYFAILED = "Can't get ErrorLogLevel from windows registry";

        #endregion


        public const string THEME_DEFAULT = "Default";
        public const string THEME_BLACK = "Black";

    }

}
