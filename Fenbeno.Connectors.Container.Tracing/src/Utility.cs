/*
 * Helpers for completed tasks, host-name lookup and JSON serialization of trace documents.
 */
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Fenbeno.Connectors.Container.Tracing
{
    public static class Utility
    {
        public static Task<T> FromResult<T>(T value)
        {
            // Returns an already-completed task, the same result Task.FromResult gives.
            var tcs = new TaskCompletionSource<T>();
            tcs.SetResult(value);
            return tcs.Task;
        }

        public static IPAddress HostName2IP(string address)
        {
            var addresses = Dns.GetHostAddresses(address);
            // Dns.GetHostAddresses throws for a name it cannot resolve, so null covers only an
            // empty result; otherwise the first address is used, whatever its family.
            if (addresses == null || addresses.Length == 0)
            {
                return null;
            }
            return addresses[0];
        }

        public static string ToJsonSerialize(this IJsonDoc doc)
        {
            if (doc == null)
            {
                return null;
            }
            return JsonConvert.SerializeObject(doc);
        }
    }
}
