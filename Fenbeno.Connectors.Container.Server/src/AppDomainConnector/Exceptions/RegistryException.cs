/*
 * Copies an exception, and each exception in its inner chain, into RegistryException objects that
 * hold only strings: the message, the full ToString text, the stack trace, the source and the type
 * name. The copy constructor builds the chain. GetObjectData and the protected constructor write
 * and read the same four keys, so the whole chain can be serialized whatever the original
 * exception types were.
 */
using System;
using System.Collections;
using System.Runtime.Serialization;

namespace Fenbeno.Connectors.Container.Server.AppDomainConnector.Exceptions
{
    [Serializable]
    public class RegistryException : Exception
    {
        private readonly string exString;
        private readonly string exStackTrace;
        protected RegistryException(SerializationInfo info,
                                   StreamingContext context) : base(info, context)
        {
            this.exString = info.GetString("exString");
            this.exStackTrace = info.GetString("exStackTrace");
            ExceptionType = info.GetString("ExceptionType");
            InnerException = (RegistryException)info.GetValue("NewInnerException", this.GetType());
        }

        internal RegistryException(Exception ex)
            : base(ex.Message)
        {
            exString = ex.ToString();
            exStackTrace = ex.StackTrace;
            ExceptionType = ex.GetType().ToString();// gets class name of original exception
            this.Source = ex.Source;
            InnerException = null;
            // Walks the original chain and the copy in step: for A with inner B with inner C, the
            // result is a copy of A whose InnerException is a copy of B, whose InnerException is a
            // copy of C.
            var exCopy = this; // current copy
            while (ex.InnerException != null)
            {

                exCopy.InnerException = new RegistryException(ex.InnerException);


                exCopy = exCopy.InnerException;
                ex = ex.InnerException;
            }
        }

        public override void GetObjectData(SerializationInfo info,
                                        StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("exString", this.exString);
            info.AddValue("exStackTrace", this.exStackTrace);
            info.AddValue("ExceptionType", this.ExceptionType);
            info.AddValue("NewInnerException", this.InnerException);
        }

        public string ExceptionType { get; private set; }
        /// <summary>
        /// Hides the base InnerException, which stays unset because the base constructor gets only
        /// the message, so the copied chain is seen only through this property.
        /// </summary>
        public new RegistryException InnerException { get; private set; }

        /// <summary>
        /// StackTrace and ToString return the text captured from the original exception, not this
        /// object's own.
        /// </summary>
        public override string StackTrace { get { return exStackTrace; } }

        public override IDictionary Data { get { return null; } }
        public override string ToString()
        {
            return exString;
        }
    }
}
