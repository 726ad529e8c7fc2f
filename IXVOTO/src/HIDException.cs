/*
 * An exception that carries only a message and adds no members.
 */
using System;

namespace IXVOTO
{
    public class HIDException : Exception
    {
        public HIDException(string message) : base(message)
        {
        }
    }
}
