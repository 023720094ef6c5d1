/*
 * Signals component setup or lookup failures, such as a missing directory or unknown id.
 */
using System;

namespace SelvaVex.exception
{
    class SmartHomeComponentException : Exception
    {
        public SmartHomeComponentException()
        {
        }

        public SmartHomeComponentException(string message) : base(message)
        {
        }
    }
}
