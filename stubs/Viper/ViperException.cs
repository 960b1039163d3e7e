// Stand-in for the programming system's SDK (ViperExceptions): the error an operation fails a job with.
using System;
using AlgoFoundation;

namespace ViperExceptions;

public class ViperException : Exception
{
    public ViperException(ErrorCodes code, string message)
        : base(message)
    {
        Code = code;
    }

    public ErrorCodes Code { get; }
}
