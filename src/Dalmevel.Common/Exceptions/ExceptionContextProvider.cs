using System;

namespace Dalmevel.Exceptions
{
    /// <summary>
    /// Adds to an ExceptionContext what is known of an exception. Derived providers add overloads
    /// for more exception types; the one for the nearest type of an exception is called.
    /// </summary>
    public class ExceptionContextProvider
    {
        public virtual void GetContextForException(Exception exception, ExceptionContext exceptionContext)
        {
            exceptionContext.AddToAdminMessage(exception.Message);
        }

        public virtual void GetContextForException(ArgumentException exception, ExceptionContext exceptionContext)
        {
            exceptionContext.AddToAdminMessage(exception.Message);
        }
    }
}
