/*
 * The exception for expected errors: a bad name, a full slice, a disk without AR/M. Ventana shows
 * its message as it is and writes no log for it.
 */
using System;

namespace CpmSd
{
    /// <summary>An expected error whose message, already in the user's language, is shown as it is.</summary>
    internal class ErrorCpm : Exception
    {
        public ErrorCpm(string mensaje) : base(mensaje) { }
    }
}
