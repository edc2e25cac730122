/*
 * Contract for copying state into an sbyte buffer and restoring it; StateSize gives the length.
 */
namespace Phoenix
{
    public interface IGenesisSaveStateRetriever
    {
        void RetrieveState(sbyte[] buffer, int offset, int length);
        void RestoreState(sbyte[] state, int offset);
        int StateSize { get; }
    }
}
