/*
 * An exception whose Message returns only the text given to its constructor, or null when it is
 * created without one.
 */
using System;

namespace SSLMangrComp.Connectors
{
    class ClientConnectionException : Exception
    {
        private string m_message;
        public ClientConnectionException()
        {
        }
        public ClientConnectionException(string message)
        {
            m_message = message;
        }

        public override string Message
        {
            get
            {
                return m_message;
            }

        }


    }
}
