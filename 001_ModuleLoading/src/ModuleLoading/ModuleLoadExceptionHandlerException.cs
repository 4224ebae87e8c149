/*
 * Extends the module-load exception with a second, nested exception that was raised while the
 * primary failure was being handled. InnerException holds the primary failure and NestedException
 * holds the later one. Both survive serialization: GetObjectData writes the nested exception under
 * the key "NestedException", and the protected constructor reads it back under the same key.
 * ToString fills a fixed template with the type, message, primary text and nested text, each
 * between start and end markers.
 */
using System;
using System.Runtime.Serialization;
using System.Security;
using System.Runtime.CompilerServices;

namespace ModuleLoading
{
    [Serializable]
    internal class ModuleLoadExceptionHandlerException : ModuleLoadException
    {
        /// <summary>
        /// Placeholder {0} is the runtime type, {1} the message, {2} the primary exception text and
        /// {3} the nested exception text; the markers around each section are printed even when its
        /// text is empty.
        /// </summary>
        private const string formatString = "\n{0}: {1}\n--- Start of primary exception ---\n{2}\n--- End of primary exception ---\n\n--- Start of nested exception ---\n{3}\n--- End of nested exception ---\n";

        private Exception m_NestedException;


        protected ModuleLoadExceptionHandlerException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            // The key must match the one GetObjectData writes, since SerializationInfo.GetValue
            // throws when the name is not present.
            NestedException = (Exception)info.GetValue("NestedException", typeof(Exception));
        }

        public ModuleLoadExceptionHandlerException(string message, Exception innerException, Exception nestedException) : base(message, innerException)
        {
            NestedException = nestedException;
        }

        public Exception NestedException
        {
            get
            {
                return m_NestedException;
            }
            set
            {
                m_NestedException = value;
            }
        }

        public override string ToString()
        {
            // Every missing piece becomes an empty string, so string.Format never gets null; with
            // no nested exception, for example, the output still ends with the nested start and
            // end markers around a blank line.
            object[] args = new object[4];
            string innerExceptionText;
            if (InnerException != null)
            {
                innerExceptionText = InnerException.ToString();
            }
            else
            {
                innerExceptionText = string.Empty;
            }

            string nestedExceptionText;
            if (NestedException != null)
            {
                nestedExceptionText = NestedException.ToString();
            }
            else
            {
                nestedExceptionText = string.Empty;
            }

            args[0] = GetType();
            if (Message != null)
            {
                args[1] = Message;
            }
            else
            {
                args[1] = string.Empty;
            }
            if (innerExceptionText != null)
            {
                args[2] = innerExceptionText;
            }
            else
            {
                args[2] = string.Empty;
            }
            if (nestedExceptionText != null)
            {
                args[3] = nestedExceptionText;
            }
            else
            {
                args[3] = string.Empty;
            }
            return string.Format(formatString, args);
        }

        [SecurityCritical]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            // The nested exception is stored with declared type Exception so the deserializing
            // constructor can cast it straight back; a null nested exception round-trips as null.
            info.AddValue("NestedException", NestedException, typeof(Exception));
        }
    }
}
