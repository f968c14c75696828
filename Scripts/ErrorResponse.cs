/*
 * Errors reported by a service call, each a code and a message.
 */
using System.Collections.Generic;
using System.Linq;

namespace SharedLogicUtils.DataTypes
{
    public class ErrorResponse
    {
        public class Error
        {
            public int code;
            public string message;
        }

        public List<Error> errors = new List<Error>();

        public ErrorResponse()
        {
        }

        public ErrorResponse(int code, string message)
        {
            errors.Add(new Error { code = code, message = message });
        }

        /// <summary>
        /// Each error is written as "code: message", joined by "; "; for example, codes 404 and 500
        /// give "404: Not found; 500: Server error", and no errors give an empty string.
        /// </summary>
        public override string ToString() => string.Join("; ", errors.Select(e => $"{e.code}: {e.message}"));
    }
}
