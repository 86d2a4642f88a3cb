/*
 * Defines the library's two error types; WebStorageConnectionException derives from
 * WebStorageException, so catching the base also catches the failed-HTTP-request errors that Send
 * raises as the subclass.
 */
using System;

namespace Intel.WebStorage
{
    /// <summary>
    /// Generic exception for WebStorage errors
    /// </summary>
    public class WebStorageException : Exception
    {
        public WebStorageException(string message)
            : base(message)
        { }

        public WebStorageException(string message, System.Exception inner)
            : base(message, inner)
        { }
    }

    /// <summary>
    /// Exception for WebStorage connection errors
    /// </summary>
    public class WebStorageConnectionException : WebStorageException
    {
        public WebStorageConnectionException(string message)
            : base(message)
        { }

        /// <summary>
        /// Send passes the caught WebException as inner, so its Status and Response stay available
        /// to callers.
        /// </summary>
        public WebStorageConnectionException(string message, System.Exception inner)
            : base(message, inner)
        { }
    }
}
