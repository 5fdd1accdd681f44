/*
 * Writes indented entry and exit lines for method scopes, and sends plain messages at a chosen
 * severity to NativeMethods.WriteLogMessage. A scope starts when the constructor reads its caller
 * from the stack and logs '-> Type.Method'. It ends when Dispose logs '<- Type.Method', so
 * instances belong in using blocks disposed in reverse order of creation. The indent depth is a
 * per-thread counter shared by all instances, so a scope must be disposed on the thread that
 * created it.
 */
using System;
using System.Reflection;
using System.Diagnostics;

namespace PWOfficeAddInImpl
{
    class ScopesLogger : IDisposable
    {
        /// <summary>
        /// The constructor raises this depth only when it found a caller, and Dispose lowers it
        /// only under the same condition, which keeps the two balanced. For example, with two
        /// nested scopes the inner one logs ' -&gt; X.B' with one leading space and leaves the
        /// depth at 2.
        /// </summary>
        [ThreadStatic()]
        static int level = 0;
        private readonly string _where = null;

        public ScopesLogger()
        {
            StackTrace st = new StackTrace();

            if (st.FrameCount < 2) return;
            // Frame 0 is this constructor and frame 1 is the method that created the logger.
            MethodBase mb = st.GetFrame(1).GetMethod();
            if (null == mb) return;

            if (mb.DeclaringType != null)
                _where = mb.DeclaringType.Name;
            _where += ".";
            _where += mb.Name;
            WriteTrace(new string(' ', level) + "-> " + _where);
            level++;
        }

        public void Dispose()
        {
            if (!String.IsNullOrEmpty(_where))
            {
                level--;
                WriteTrace(new string(' ', level) + "<- " + _where);
            }
        }

        /// <summary>
        /// Returns this so the call can be chained after the constructor. An empty or null name
        /// writes nothing.
        /// </summary>
        public ScopesLogger ParamTrace(string prmName, string prmValue)
        {
            if (!String.IsNullOrEmpty(prmName))
                WriteTrace(new string(' ', level) + "- Parameter: " + prmName + " = '" + prmValue + "'");
            return this;
        }

        public void ContextTrace(string sMessage)
        {
            WriteTrace(new string(' ', level) + "- " + sMessage);
        }

        /// <summary>
        /// When the constructor found no caller, _where is null and the message begins with ', '.
        /// </summary>
        public void ContextInfo(string sMessage)
        {
            WriteInfo(_where + ", " + sMessage);
        }

        public static void WriteTrace(string sMessage)
        {
            NativeMethods.WriteLogMessage(LOGGER_SEVERITY.LOG_TRACE, sMessage);
        }

        public static void WriteDebug(string sMessage)
        {
            NativeMethods.WriteLogMessage(LOGGER_SEVERITY.LOG_DEBUG, sMessage);
        }

        public static void WriteInfo(string sMessage)
        {
            NativeMethods.WriteLogMessage(LOGGER_SEVERITY.LOG_INFO, sMessage);
        }

        public static void WriteError(string sMessage)
        {
            NativeMethods.WriteLogMessage(LOGGER_SEVERITY.LOG_ERROR, sMessage);
        }

        public static void WriteWarning(string sMessage)
        {
            NativeMethods.WriteLogMessage(LOGGER_SEVERITY.LOG_WARNING, sMessage);
        }

        /// <summary>
        /// Each exception writer logs two entries: the comment and exception message at its own
        /// severity, then the full exception text at debug severity.
        /// </summary>
        public static void WriteErrorException(Exception ex, string sComment)
        {
            NativeMethods.WriteLogMessage(LOGGER_SEVERITY.LOG_ERROR, sComment + ": " + ex.Message);
            NativeMethods.WriteLogMessage(LOGGER_SEVERITY.LOG_DEBUG, ex.ToString());
        }

        public static void WriteWarnException(Exception ex, string sComment)
        {
            NativeMethods.WriteLogMessage(LOGGER_SEVERITY.LOG_WARNING, sComment + ": " + ex.Message);
            NativeMethods.WriteLogMessage(LOGGER_SEVERITY.LOG_DEBUG, ex.ToString());
        }

        public static void WriteInfoException(Exception ex, string sComment)
        {
            NativeMethods.WriteLogMessage(LOGGER_SEVERITY.LOG_INFO, sComment + ": " + ex.Message);
            NativeMethods.WriteLogMessage(LOGGER_SEVERITY.LOG_DEBUG, ex.ToString());
        }
    }
}
