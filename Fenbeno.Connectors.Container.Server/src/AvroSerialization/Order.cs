namespace Fenbeno.Connectors.Container.Server.AvroSerialization
{
    /// <summary>
    /// A schema holds the name in lower case, as Avro's "order" wants. The explicit values 0 to 2 fix
    /// the numbers, so changing them changes compared values.
    /// </summary>
    public enum Order
    {
        Ascending=0,
        Descending=1,
        Ignore=2
    }
}
