using System.Collections.Generic;
using Dalmevel.DataModel.Enums;

namespace Dalmevel.DataModel.Data
{
    /// <summary>
    /// A search of a data store: where to look, what to match and how many results to return.
    /// </summary>
    public class DataStoreQuery
    {
        public DataStoreQuery(string dataStoreLocation, string targetLibrary, QueryStatement query, int resultsToFetch)
        {
            DataStoreLocation = dataStoreLocation;
            TargetLibrary = targetLibrary;
            Query = query;
            ResultsToFetch = resultsToFetch;
        }

        public string DataStoreLocation { get; private set; }
        public string TargetLibrary { get; set; }
        public string TargetSubfolder { get; set; }
        public QueryStatement Query { get; private set; }
        public int ResultsToFetch { get; private set; }
        public bool Recursive { get; set; }
        public List<string> MetadataToReturn { get; } = new List<string>();
    }

    /// <summary>
    /// A part of a query: a condition or a logic statement.
    /// </summary>
    public abstract class QueryStatement
    {
    }

    /// <summary>
    /// Compares one field with a value.
    /// </summary>
    public class QueryConditionStatement : QueryStatement
    {
        public QueryConditionStatement(string fieldName, object value, QueryConditionStatementTypes type)
        {
            FieldName = fieldName;
            Value = value;
            QueryConditionStatementType = type;
        }

        public string FieldName { get; private set; }
        public object Value { get; private set; }
        public QueryConditionStatementTypes QueryConditionStatementType { get; private set; }
    }

    /// <summary>
    /// Joins its statements with And or Or.
    /// </summary>
    public class QueryLogicStatement : QueryStatement
    {
        public QueryLogicStatement(QueryLogicStatementTypes type)
        {
            QueryLogicStatementType = type;
        }

        public QueryLogicStatementTypes QueryLogicStatementType { get; private set; }
        public List<QueryStatement> QueryStatements { get; } = new List<QueryStatement>();
    }
}
