using System;
using Dalmevel.DataModel.Enums;
using Dalmevel.Utilities;

namespace Dalmevel.Exceptions
{
    /// <summary>
    /// Runs an action and turns what it throws into a DataAccessException with its context.
    /// </summary>
    public static class ExceptionHandler
    {
        public static void Execute(Action action, Action<Exception, ExceptionContext> contextBuilder, Func<Exception, bool> filter = null)
        {
            Execute<ExceptionContextProvider>(action, contextBuilder, filter);
        }

        /// <summary>
        /// Runs the action. An exception that the filter handles (returns true for) ends here;
        /// any other is thrown as a DataAccessException, after the provider and the contextBuilder
        /// have added to its context.
        /// </summary>
        public static void Execute<TProvider>(Action action, Action<Exception, ExceptionContext> contextBuilder, Func<Exception, bool> filter = null)
            where TProvider : ExceptionContextProvider, new()
        {
            try
            {
                action();
            }
            catch (Exception exception)
            {
                if (filter != null && filter(exception))
                {
                    return;
                }

                DataAccessException dataAccessException = exception as DataAccessException ?? new DataAccessException(exception.Message, exception);
                TProvider provider = new TProvider();
                for (Type type = exception.GetType(); type != null; type = type.BaseType)
                {
                    var method = provider.GetType().GetMethod("GetContextForException", new[] { type, typeof(ExceptionContext) });
                    if (method != null)
                    {
                        method.Invoke(provider, new object[] { exception, dataAccessException.Context });
                        break;
                    }
                }

                contextBuilder?.Invoke(exception, dataAccessException.Context);
                Logger.Log(LogLevels.Error, exception);
                throw dataAccessException;
            }
        }
    }
}
