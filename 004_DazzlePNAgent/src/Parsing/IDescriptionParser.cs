/*
 * Contract for turning a raw description string into a ParsedDescription.
 */
namespace Dazzle.PNAgent.Parsing
{
    public interface IDescriptionParser
    {
        ParsedDescription ParseDescription(string rawDescription);
    }
}
