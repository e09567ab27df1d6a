using System;
using System.Runtime.Serialization;

namespace Agilent.B1500.Nls
{
    /// <summary>
    /// An exception whose Message is the string table's text, keyed by the exception type's full
    /// name and made by the subclass when it is read.
    /// </summary>
    [Serializable]
    public abstract class NlsException : Exception
    {
        protected NlsException(SystemException e)
            : base(null, e)
        {
        }

        protected NlsException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public override string Message
        {
            get { return CreateNlsMessage(GetType().FullName).ToString(); }
        }

        protected string Qualify(string name)
        {
            return GetType().FullName + "." + name;
        }

        protected abstract NlsMessage CreateNlsMessage(string key);
    }
}
