/*
 * Guard extensions for arguments: a null object throws ArgumentNullException, and a string that is
 * null, empty or only whitespace throws ArgumentException; each exception names the parameter.
 */
using System;

namespace Fenbeno.Connectors.Container.Server
{
    public static class ValidationUtils
    {
        public static void ArgumentNotNull(this object value, string parameterName)
        {
            if (value == null)
            {
                throw new ArgumentNullException(parameterName);
            }
        }

        public static void ArgumentNotNullOrEmptyOrWhitespace(this string value, string parameterName)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new ArgumentException($"{parameterName} must not be empty.", parameterName);
            }
        }
    }
}
