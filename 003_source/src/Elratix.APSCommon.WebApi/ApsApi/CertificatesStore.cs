using System;

namespace Elratix.APSCommon.WebApi.ApsApi
{
    /// <summary>
    /// Store of the application instances' certificates (PEM: certificate and RSA key, by instance id),
    /// the APS controller certificates and the APS controller URIs.
    /// </summary>
    public abstract class CertificatesStore
    {
        public abstract void Set(string name, string pem);

        public abstract void Set(ApsApiContext context, string pem);

        public abstract string Get(string instanceId);

        public abstract void Remove(string instanceId);

        /// <summary>
        /// Gives the APS controller address to use for the given instance id.
        /// </summary>
        public abstract Uri GetControllerUri(string instanceId);
    }
}
