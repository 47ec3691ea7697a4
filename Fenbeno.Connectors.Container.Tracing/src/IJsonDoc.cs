/*
 * Contract for trace documents: a JSON form for sending and a prefixed text description for the
 * log file.
 */
namespace Fenbeno.Connectors.Container.Tracing
{
    public interface IJsonDoc
    {
        string ToJson();
        string GetDescription(string prefix);
    }
}
