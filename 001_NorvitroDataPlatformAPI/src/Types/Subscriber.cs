/*
 * Base for subscribers: holds channel, active flag and the subscribe and last-check times. Id is
 * fixed at "0", and both Send overloads do nothing unless a subclass overrides them.
 */
using System;
using ServiceStack;

namespace Norvitro.DataPlatform.API.Types
{
    public abstract class Subscriber : ISubscriber
    {
        #region Properties
        public string Id { get { return "0"; } }
        public string channel { get; set; }
        public bool IsActive { get; set; }
        public DateTime DateSubscribed { get; set; }
        public DateTime DateLastCheck { get; set; }
        #endregion
        public virtual void Send(String message) {}
        public virtual void Send(object message) {}
    }
}
