// Stand-in for the platform: the exception that ends a request with a message and a code.
using System;

namespace Cloud.Public
{
    public enum CloudState
    {
        InvalidParameter = 301,
        Error = 500
    }

    public class ResultException : Exception
    {
        public int Code { get; }

        public ResultException(string message)
            : this(message, (int)CloudState.Error)
        {
        }

        public ResultException(string message, int code)
            : base(message)
        {
            Code = code;
        }
    }
}
