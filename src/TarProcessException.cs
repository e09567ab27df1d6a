/*
 * Wraps tar-processing failures in a serializable NlsException that keeps the source exception's
 * message as Reason, carries it through serialization and passes it into each message built for a
 * key.
 */
using Agilent.B1500.Nls;
using System;
using System.Runtime.Serialization;

namespace Agilent.B1500.Archive.Tar
{
    [Serializable]
    public class TarProcessException : NlsException
    {
        private string reason;

        /// <summary>
        /// An inner SystemException is handed to the base when present; otherwise a new
        /// SystemException holding e's ToString text is used, and null stays null.
        /// </summary>
        public TarProcessException(ApplicationException e)
            : base(e != null && e.InnerException is SystemException ? e.InnerException as SystemException : (e == null ? null : new SystemException(e.ToString())))
        {
            reason = e == null ? string.Empty : e.Message;
        }

        public TarProcessException(SystemException e)
            : base(e)
        {
            reason = e == null ? string.Empty : e.Message;
        }

        public TarProcessException(Exception e)
            : this(new SystemException(e.Message))
        {
        }

        public TarProcessException(SerializationInfo info, StreamingContext context)
            : base(info, context) 
        { 
            // Reads under the same qualified key that GetObjectData writes, so Reason survives a
            // round trip.
            reason = info.GetString(Qualify("reason")); 
        }

        public string Reason { get { return reason; } }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue(Qualify("reason"), reason);
        }

        protected override NlsMessage CreateNlsMessage(string key)
        {
            return new NlsMessage(key, reason);
        }
    }
}
