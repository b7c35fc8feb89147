/*
 * A contract for producing string identifiers; how they are formed is left to each implementer.
 */
namespace LiveView.Infrastructure.IdGeneration
{
    public interface IIdGenerator
    {
        string GenerateId();
    }
}
