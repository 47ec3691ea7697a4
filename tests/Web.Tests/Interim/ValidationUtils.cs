using System;
namespace Prism.ETL.Shared
{
    static class ValidationUtils
    {
        public static void ArgumentNotNullOrEmptyOrWhitespace(string value, string name)
        {
            if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException(name);
        }
    }
}
