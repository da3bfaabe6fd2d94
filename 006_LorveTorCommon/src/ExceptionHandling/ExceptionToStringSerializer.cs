/*
 * Renders an exception and its InnerException chain as plain text in three sections: messages,
 * type names and stack traces, each framed by dashed lines. The protected helpers recurse down the
 * chain first and append the current exception afterwards, so each section lists the innermost
 * exception first and the outermost last. Subclasses can override Serialize or any one helper to
 * change a single section.
 */
using System;
using System.Text;

namespace LorveTor.Common.ExceptionHandling
{
    public class ExceptionToStringSerializer
    {
        /// <summary>
        /// The result always ends with a newline after the closing dashed line, because every piece
        /// is added with AppendLine.
        /// </summary>
        public virtual string Serialize(Exception exception)
        {
            var serializedDetails = new StringBuilder();
            serializedDetails.AppendLine("Exception messages: ");
            serializedDetails.AppendLine("--------------------------------------------------------");
            serializedDetails.AppendLine(GetMessageStackAsString(exception));
            serializedDetails.AppendLine("--------------------------------------------------------");
            serializedDetails.AppendLine("");
            serializedDetails.AppendLine("Exception classes:   ");
            serializedDetails.AppendLine("--------------------------------------------------------");
            serializedDetails.AppendLine(GetTypeStackAsString(exception));
            serializedDetails.AppendLine("--------------------------------------------------------");
            serializedDetails.AppendLine("");
            serializedDetails.AppendLine("Stack Traces:");
            serializedDetails.AppendLine("--------------------------------------------------------");
            serializedDetails.AppendLine(GetCallStackAsString(exception));
            serializedDetails.AppendLine("--------------------------------------------------------");
            
            return serializedDetails.ToString();
        }

        protected virtual string GetTypeStackAsString(Exception exception)
        {
            // Example: an InvalidOperationException wrapping an IOException lists the IOException
            // type first, with each line indented by three spaces.
            if (exception.InnerException != null)
            {
                StringBuilder type = new StringBuilder();

                type.AppendLine(GetTypeStackAsString(exception.InnerException));
                type.AppendLine("   " + exception.GetType().ToString());

                return type.ToString();
            }
            
            return "   " + exception.GetType().ToString();
        }

        protected virtual string GetMessageStackAsString(Exception exception)
        {
            if (exception.InnerException != null)
            {
                StringBuilder message = new StringBuilder();

                message.AppendLine(GetMessageStackAsString(exception.InnerException));
                message.AppendLine("   " + exception.Message);

                return message.ToString();
            }

            return "   " + exception.Message;
        }

        /// <summary>
        /// Traces are separated by a "--- Next Call Stack:" line, innermost first. An exception
        /// that was never thrown has a null StackTrace, which shows up as an empty line.
        /// </summary>
        protected virtual string GetCallStackAsString(Exception exception)
        {
            if (exception.InnerException != null)
            {
                StringBuilder callStack = new StringBuilder();

                callStack.AppendLine(GetCallStackAsString(exception.InnerException));
                callStack.AppendLine("--- Next Call Stack:");
                callStack.AppendLine(exception.StackTrace);

                return callStack.ToString();
            }

            return exception.StackTrace;
        }
    }
}
