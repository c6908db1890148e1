/*
 * Two exception types that carry only a message: one for invalid types, one for invalid
 * parameters.
 */
using System;

namespace Solvira.PatientManager
{
    public class InvalidTypeException : Exception { public InvalidTypeException (string message) : base (message) { } }
    public class InvalidParameterException : Exception { public InvalidParameterException (string message) : base (message) { } }
}
