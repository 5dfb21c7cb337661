/*
 * Adds helpers on TranslationErrorCode: testing the severity bit, sorting a code into ok, input or
 * system errors, and turning a code into its name through one shared EnumExtensions cache.
 */
namespace Microsoft.MT
{
    /// <summary>
    /// Extension methods for <see cref="TranslationErrorCode">error code</see>.
    /// </summary>
    public static class TranslationErrorCodesExtensions
    {
        private static EnumExtensions<TranslationErrorCode> _extensions = new EnumExtensions<TranslationErrorCode>();

        public static bool IsErrorSevere(this TranslationErrorCode errorCode)
        {
            // A code is severe when any bit of SevereFailure is set in it.
            return (errorCode & TranslationErrorCode.SevereFailure) != 0;
        }

        public static TranslationErrorType GetErrorType(TranslationErrorCode errorCode)
        {
            // Only the exact TranslationOk code counts as ok; an input error needs every bit of
            // InputError_Base present, and anything else is reported as a system error.
            if (errorCode == TranslationErrorCode.TranslationOk)
            {
                return TranslationErrorType.Ok;
            }
            if ((errorCode & TranslationErrorCode.InputError_Base) == TranslationErrorCode.InputError_Base)
            {
                return TranslationErrorType.Input;
            }

            return TranslationErrorType.System;
        }

        #region Enum specific operations

        public static string ToStringFast(this TranslationErrorCode level)
        {
            return _extensions.ToStringFast(level);
        }

        #endregion Enum specific operations
    }
}
