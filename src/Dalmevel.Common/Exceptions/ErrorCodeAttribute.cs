using System;
using Dalmevel.DataModel.Constants;

namespace Dalmevel.Exceptions
{
    /// <summary>
    /// The error code that a DataAccessException of the type it marks carries unless a code is given.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ErrorCodeAttribute : Attribute
    {
        public ErrorCodeAttribute(int first, int second, int third, int fourth)
        {
            ErrorCode = ErrorCodes.Generate(first, second, third, fourth);
        }

        public int ErrorCode { get; private set; }
    }
}
