using System;
namespace Melvavan.Common
{
    public enum LogLevel
    {
        Error
    }

    public static class Platform
    {
        /// <summary>
        /// Writes the level and the exception to standard error.
        /// </summary>
        public static void Log(LogLevel level, Exception e)
        {
            Console.Error.WriteLine("{0}: {1}", level, e);
        }
    }
}
