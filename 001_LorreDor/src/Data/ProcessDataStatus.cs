/*
 * Result of processing data: cleaning, inserting or validation failures apart from Ok.
 */
namespace LorreDor.Data
{
    public enum ProcessDataStatus
    {
        Ok,
        ErrorCleaningData,
        ErrorInsertingData,
        Unknown,
        InputDataInvalid,
        OutputDataInvalid
    }
}
