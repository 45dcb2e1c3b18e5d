/*
 * Exception type whose single constructor just hands its message to System.Exception.
 */
using System;

namespace Raldanor.Common.Net
{
    public class ConnectionException: Exception
    {
        public ConnectionException(string message): base(message)
        {            
        }        
    }
}
