/*
 * Thrown when a lock marker file vanishes before its holder releases it.
 */
using System;

namespace SelvaVex.exception
{
    class LockFileException : Exception
    {
        public LockFileException()
        {
        }

        public LockFileException(string message) : base(message)
        {
        }
    }
}
