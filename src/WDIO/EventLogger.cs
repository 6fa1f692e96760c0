/*
 * Writes each log entry as one line on standard output: type, source, colon, message. For example,
 * LogInformation("Controller::DoInit", "Started") prints "Information Controller::DoInit:
 * Started". The single instance is made on the first use of Singleton.
 */
using System;

namespace WDIO
{
    public class EventLogger
    {
        #region Instance
        protected static EventLogger _instance;
        #endregion

        #region Constructors
        protected EventLogger()
        {
        }
        #endregion

        #region Properties
        public static EventLogger Singleton
        {
            get
            {
                if (null == _instance)
                {
                    _instance = new EventLogger();
                }
                return _instance;
            }
        }
        #endregion

        #region Methods
        public void LogInformation(string source, string message)
        {
            Log("Information", source, message);
        }
        public void LogError(string source, string message)
        {
            Log("Error", source, message);
        }
        /// <summary>
        /// Both public methods end here and differ only in the type word.
        /// </summary>
        protected void Log(string type, string source, string message)
        {
            Console.WriteLine("{0} {1}: {2}", type, source, message);
        }
        #endregion
    }
}
