using System.Collections;
using System.Collections.Generic;
using Fenbeno.Connectors.Base;

namespace Fenbeno.Connectors.Container.Server.AppDomainConnector
{
    /// <summary>
    /// The data blocks of an opened query, each one standing alone (a whole serialization of its rows).
    /// </summary>
    public class ChunkedDataEnumerable : DataEnumerable
    {
        public ChunkedDataEnumerable(DataConnectorProxy proxy) : base(proxy, true)
        {
        }
    }

    /// <summary>
    /// The data blocks of an opened query as one serialization cut in pieces: only all blocks together decode.
    /// </summary>
    public class ContinuousDataEnumerable : DataEnumerable
    {
        public ContinuousDataEnumerable(DataConnectorProxy proxy) : base(proxy, false)
        {
        }
    }

    /// <summary>
    /// Asks the connector's domain for one block after another, in the serialization of the settings.
    /// </summary>
    public abstract class DataEnumerable : IEnumerable<ReadDataResult>
    {
        private readonly DataConnectorProxy proxy;
        private readonly bool chunked;

        protected DataEnumerable(DataConnectorProxy proxy, bool chunked)
        {
            this.proxy = proxy;
            this.chunked = chunked;
        }

        public IEnumerator<ReadDataResult> GetEnumerator()
        {
            var serialization = Settings.BinarySerialization;
            ReadDataResult result;
            while ((result = proxy.ReadBuffer(serialization, chunked)) != null)
            {
                yield return result;
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
