/*
 * Exception type thrown by the wrapper; its message-plus-inner constructor accepts only another
 * NexiWrapperException as the inner exception.
 */
using System;

namespace NexiEftWrapper
{
    [Serializable]
    public class NexiWrapperException : Exception
    {
        public NexiWrapperException() : base()
        {

        }

        public NexiWrapperException(string message) : base(message)
        {

        }

        public NexiWrapperException(string message, NexiWrapperException innerException) : base(message, innerException)
        {

        }
    }
}
