// PosError: an error the API answers with its HTTP status and {"error": message}.
using System;

namespace WebPos
{
    public class PosError : Exception
    {
        public readonly int Status;
        public PosError(int status, string message) : base(message) { Status = status; }
    }
}
