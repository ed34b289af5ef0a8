using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalmevel.Exceptions
{
    /// <summary>
    /// What the host shows of an exception: messages for the user and the administrator, and a code.
    /// </summary>
    [Serializable]
    public class ExceptionContext
    {
        public List<string> UserMessages { get; } = new List<string>();
        public List<string> AdminMessages { get; } = new List<string>();
        public int ErrorCode { get; private set; }

        /// <summary>
        /// Adds one entry to the user message, made of the non-empty parts in order.
        /// </summary>
        public void AddToUserMessage(params string[] parts)
        {
            UserMessages.Add(Join(parts));
        }

        /// <summary>
        /// Adds one entry to the admin message, made of the non-empty parts in order.
        /// </summary>
        public void AddToAdminMessage(params string[] parts)
        {
            AdminMessages.Add(Join(parts));
        }

        public void SetErrorCode(int errorCode)
        {
            ErrorCode = errorCode;
        }

        private static string Join(string[] parts)
        {
            return String.Join(" ", parts.Where(part => !String.IsNullOrEmpty(part)));
        }
    }
}
