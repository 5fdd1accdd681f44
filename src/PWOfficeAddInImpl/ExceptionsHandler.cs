/*
 * Runs a delegate inside a try/catch and logs any exception together with the name of the method
 * that threw it. The exception is then returned to the caller rather than rethrown.
 */
using System;

namespace PWOfficeAddInImpl
{
    class ExceptionsHandler
    {
        #region Static

        /// <summary>
        /// Builds "Type.Method" from the throwing method, or only "Method" when it has no declaring
        /// type, or "" when the throwing method is unknown.
        /// </summary>
        static string GetMethodName(Exception ex)
        {
            string methodName = "";
            if (null == ex.TargetSite)
                return methodName;
            if (null != ex.TargetSite.DeclaringType)
                methodName = ex.TargetSite.DeclaringType.Name + ".";
            methodName += ex.TargetSite.Name;
            return methodName;
        }

        /// <summary>
        /// Returns null when the action completes, otherwise the caught exception. The COMException
        /// clause must stay before the general one: COMException derives from Exception, so
        /// otherwise the general clause would catch it and its ErrorCode would not be logged. For
        /// example, a failure in Doc.Save logs 'Exception in Doc.Save: ' followed by the message.
        /// </summary>
        internal static Exception RunInTryCatch(Action action)
        {
            string location = "";
            try
            {
                action();
            }
            catch (System.Runtime.InteropServices.COMException comex)
            {
                location = GetMethodName(comex);
                ScopesLogger.WriteErrorException(comex, "COMException with code " + comex.ErrorCode + (String.IsNullOrEmpty(location) ? "" : " in " + location));
                return comex;
            }
            catch (Exception ex)
            {
                location = GetMethodName(ex);
                ScopesLogger.WriteErrorException(ex, "Exception" + (String.IsNullOrEmpty(location) ? "" : " in " + location));
                return ex;
            }

            return null;
        }

        #endregion

    }
}
