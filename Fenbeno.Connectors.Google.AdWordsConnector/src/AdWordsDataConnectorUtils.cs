/*
 * Process-level setup for the AdWords library, plus a disposal helper. AppConfigInjection points
 * the AdWordsApi config section at a .config file that sits beside this assembly and is named
 * after its module. RegisterGoogleAdsSoapExtension adds the library's SoapListenerExtension to the
 * web services configuration at runtime. The connector's static constructor calls the registration
 * before the injection; the descriptor provider calls only the injection.
 */
using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Web.Services.Configuration;
using System.Web.Services.Protocols;
using Google.Api.Ads.Common.Lib;
using Fenbeno.Connectors.Base.Utils;

namespace Fenbeno.Connectors.Google.AdWordsConnector
{
    internal static class AdWordsDataConnectorUtils
    {
        public static void AppConfigInjection()
        {
            var assembly = typeof(AdWordsDataConnector).Assembly;
            // The directory comes from CodeBase converted from a URI to a local path; if
            // GetDirectoryName returns null, the bare module name is used. Example: module
            // Connector.dll in /opt/app gives /opt/app/Connector.dll.config.
            var baseDirectory = Path.GetDirectoryName(new Uri(assembly.CodeBase).LocalPath) ?? string.Empty;
            var file = $"{Path.Combine(baseDirectory, assembly.ManifestModule.Name)}.config";
            AppConfigInjector.Inject("AdWordsApi", file);
        }        

        public static void RegisterGoogleAdsSoapExtension()
        {
            AdWordsDataConnectorLogger.LogDebug(typeof(AdWordsDataConnectorUtils), nameof(RegisterGoogleAdsSoapExtension));
            // Registers at priority 1 in the Low group.
            RegisterSoapExtension(typeof(SoapListenerExtension), 1, PriorityGroup.Low);
        }

        /// <summary>
        /// A null type is ignored. A type not derived from SoapExtension, or a priority below 1,
        /// throws. A type already registered is left alone, so repeat calls add nothing.
        /// </summary>
        private static void RegisterSoapExtension(Type type, int priority, PriorityGroup group)
        {
            AdWordsDataConnectorLogger.LogDebug(typeof(AdWordsDataConnectorUtils), nameof(RegisterSoapExtension));
            if (type == null)
                return;
            try
            {
                if (!type.IsSubclassOf(typeof(SoapExtension)))
                    throw new ArgumentException("Type must be derived from SoapException.", nameof(type));
                if (priority < 1)
                    throw new ArgumentOutOfRangeException(nameof(priority), priority, "Priority must be greater or equal to 1.");
                var webServices = WebServicesSection.Current;
                if (webServices.SoapExtensionTypes.ContainsKey(type)) // Already registered
                    return;

                // The section is read-only at runtime; this private framework field is cleared by
                // reflection to allow the add. Mono has no such field and leaves the section writable.
                const string fieldName = "bReadOnly";
                var readOnlyField = typeof(ConfigurationElementCollection)
                    .GetField(fieldName, BindingFlags.NonPublic | BindingFlags.Instance);
                // Fails only when the field is missing and the collection is still read-only; when
                // the field is missing but the collection is writable, the add proceeds.
                if (readOnlyField == null && webServices.SoapExtensionTypes.IsReadOnly())
                    throw new Exception($"Could not register Soap extension of type {type}");
                readOnlyField?.SetValue(webServices.SoapExtensionTypes, false);
                webServices.SoapExtensionTypes.Add(new SoapExtensionTypeElement(type, priority, group));
                // After the add, the modified flag is reset and the collection is made read-only
                // again, restoring its runtime state.
                typeof(ConfigurationElement).GetMethod("ResetModified", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(webServices.SoapExtensionTypes, null);
                typeof(ConfigurationElement).GetMethod("SetReadOnly", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(webServices.SoapExtensionTypes, null);
            }
            catch (Exception ex)
            {
                AdWordsDataConnectorLogger.LogError(typeof(AdWordsDataConnectorUtils), ex);
                throw;
            }
        }

        /// <summary>
        /// Disposes the object and logs any exception instead of letting it propagate.
        /// </summary>
        public static void SafeDispose(this IDisposable obj)
        {
            try
            {
                obj.Dispose();
            }
            catch (Exception ex)
            {
                AdWordsDataConnectorLogger.LogError(typeof(AdWordsDataConnectorUtils), ex);
            }
        }
    }
}
