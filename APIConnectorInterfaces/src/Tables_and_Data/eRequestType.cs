/*
 * Values run from 0 to 4; BatchedRequest is an alias of Batch (3).
 */
namespace APIConnectorInterfaces.Tables_and_Data
{
    public enum eRequestType
    {
        Single,
        Sync,
        Parallel,
        Batch,
        Auto,
        BatchedRequest = Batch
    }
}
