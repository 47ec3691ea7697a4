namespace Fenbeno.Connectors.Container.Server.AvroSerialization
{
    /// <summary>
    /// The explicit values 0 to 2 fix the numbers, so changing them changes stored or compared
    /// values.
    /// </summary>
    public enum Order
    {
        Ascending=0,
        Descending=1,
        Ignore=2
    }
}
