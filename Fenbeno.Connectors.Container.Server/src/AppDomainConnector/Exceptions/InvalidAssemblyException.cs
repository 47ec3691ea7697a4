/*
 * Exception raised with the file name of an assembly that is not a valid connector; the name is
 * also kept in AssemblyFileName for callers to read.
 */
using System;

namespace Fenbeno.Connectors.Container.Server.AppDomainConnector.Exceptions
{
    public class InvalidAssemblyException : Exception
    {
        public InvalidAssemblyException(string assemblyFileName)
            : base("The specified assembly '" + assemblyFileName + " is not a valid connector assembly.")
        {
            AssemblyFileName = assemblyFileName;
        }

        public string AssemblyFileName { get; private set; }
    }
}
