/*
 * Declares the kinds of performance counter as enum values.
 */
namespace Dorneno.DornenoDoc.PerformanceCounters
{
	/// <summary>
	/// Members get the default values 0 through 4, in the order they are declared.
	/// </summary>
	public enum DornenoPerformanceCounterType { ItemsCommitted, DocumentsCreated, AmountSqlQueriesDatabase, TOTAL_NUMBER_OF_SEARCHES, TOTAL_SEARCH_TIME }
}
