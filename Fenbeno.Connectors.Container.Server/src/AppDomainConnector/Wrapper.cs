/*
 * Holds an object reached through .NET remoting and acts as the sponsor of its lifetime lease, so
 * the object stays alive while the wrapper is in use. The constructor registers the wrapper with
 * the object's lease. Renewal extends it by Settings.SessionTimeout minutes each time the lease
 * asks. Disposal unregisters, disposes the instance and disconnects the wrapper, after which
 * Renewal returns zero and the lease can expire.
 */
using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;
using Fenbeno.Connectors.Base;
using log4net;
using Fenbeno.Connectors.Container.Server.AppDomainConnector.Exceptions;
using Newtonsoft.Json;
using Prism.ETL.Discovery;
using Prism.ETL.Shared;

namespace Fenbeno.Connectors.Container.Server.AppDomainConnector
{
    [Serializable]
    public sealed class Wrapper<TInterface> : MarshalByRefObject, ISponsor, IDisposable where TInterface : class
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(Wrapper<TInterface>).FullName);
        private TInterface instance;

        internal bool IsDisposed { get; set; }

        /// <summary>
        /// Throws ObjectDisposedException once the wrapper is disposed, so no caller reaches the
        /// instance afterward.
        /// </summary>
        private TInterface Instance
        {
            get
            {
                if(IsDisposed)
                    throw new ObjectDisposedException("Instance");

                return instance;
            }
            set { instance = value; }
        }

        /// <summary>
        /// The instance is stored only when it is a MarshalByRefObject with a lease; otherwise the
        /// field stays null and no lease is sponsored.
        /// </summary>
        public Wrapper(TInterface instance)
        {
            IsDisposed = false;
            var remoteObject = instance as MarshalByRefObject;
            if (remoteObject != null)
            {
                var lease = RemotingServices.GetLifetimeService(remoteObject) as ILease;
                if (lease != null)
                {
                    Instance = instance;
                    lease.Register(this, TimeSpan.FromMinutes(Settings.SessionTimeout));
                }
            }
        }

        TimeSpan ISponsor.Renewal(ILease lease)
        {
            log.Debug($"Renewal was called. State = {lease.CurrentState} , CurrentLeaseTime = {lease.CurrentLeaseTime} , RenewOnCallTime = {lease.RenewOnCallTime}");

            if (IsDisposed) return TimeSpan.Zero;

            return TimeSpan.FromMinutes(Settings.SessionTimeout);
        }

        private void Disconnect()
        {
            RemotingServices.Disconnect(this);
        }

        ~Wrapper()
        {
            // Finalizer calls Dispose(false)  
            Dispose(false);
        }

        public void Dispose()
        {
            // call dispose function
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// From the finalizer (disposing false) only the disconnect runs; the lease registration
        /// and the instance are left untouched.
        /// </summary>
        private void Dispose(bool disposing)
        {
            log.Debug($"Lease for {typeof(TInterface).Name} is disposing. disposing = {disposing} , isDisposed = {IsDisposed} .");

            if (IsDisposed) return;

            if (disposing)
            {
                // Runs before IsDisposed is set, so the Instance getter does not throw here.
                var remoteObject = Instance as MarshalByRefObject;
                if (remoteObject != null)
                {
                    var lease = RemotingServices.GetLifetimeService(remoteObject) as ILease;
                    lease?.Unregister(this);
                }

                // release managed resources
                MiscUtility.SafeDispose(Instance as IDisposable);
            }

            //@note: no matter what this object will not work after dispose. so unmarshall it
            Disconnect();

            instance = null;
            IsDisposed = true;
        }
    }
}
