/*
 * Formats an exception's source, message and stack trace between dashed separator lines and writes
 * them as one log4net error entry, using one shared instance. Publish hands the logging to a
 * delegate's asynchronous BeginInvoke, so the caller continues without waiting for the write.
 */
using System;
using System.Linq;
using System.Text;

namespace ElveTec.ExceptionManager
{
    public class ExceptionLog
    {
        private delegate bool LogException(Exception ex);

        /// <summary>
        /// Built once when the type is initialized; with the constructor private, GetInstance
        /// returns this same object every time.
        /// </summary>
        private static readonly ExceptionLog _exceptionManager = new ExceptionLog();

        protected static readonly log4net.ILog logger = log4net.LogManager.GetLogger(typeof(ExceptionLog));

        private ExceptionLog()
        {

        }

        public static ExceptionLog GetInstance()
        {
            return _exceptionManager;
        }

        public void Publish(Exception ex)
        {
            LogException le = new LogException(Log);

            // No callback or state is passed, so Log's true/false result never reaches the caller.
            le.BeginInvoke(ex, null, null);
        }


        /// <summary>
        /// Any exception while building or writing the entry, including a null ex failing at
        /// ex.Source, is caught and turned into false.
        /// </summary>
        private bool Log(Exception ex)
        {
            bool returnValue;
            try
            {
                StringBuilder message = new StringBuilder();
                message.Append(Environment.NewLine + "---------------------------------------------------------------------------------");
                message.Append(Environment.NewLine + ex.Source);
                message.Append(Environment.NewLine);
                message.Append(ex.Message);
                message.Append(Environment.NewLine);
                message.Append(ex.StackTrace + Environment.NewLine);
                message.Append("---------------------------------------------------------------------------------" + Environment.NewLine);
                logger.Error(message);
                returnValue = true;
            }
            catch (Exception)
            {
                returnValue = false;
            }
            return returnValue;
        }
    }
}
