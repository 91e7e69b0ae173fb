/*
 * Throws a CommonException carrying the caller's error code when the given parameter is null.
 */
using Pritatro.Common.CustomException;

namespace Pritatro.Common.CommonLib
{
    public static class UtilityMethods
    {
        public static void CheckIfParameterIsNull(object parameter, CommonErrorCode errorCode)
        {
            if (parameter == null)
            {
                throw new CommonException(errorCode);
            }
        }
    }
}
