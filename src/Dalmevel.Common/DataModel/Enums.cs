namespace Dalmevel.DataModel.Enums
{
    /// <summary>
    /// The levels a log line can be written at.
    /// </summary>
    public enum LogLevels
    {
        Debug,
        Verbose,
        Info,
        Warning,
        Error
    }

    /// <summary>
    /// The comparisons a query condition can make.
    /// </summary>
    public enum QueryConditionStatementTypes
    {
        Eq,
        BeginsWith
    }

    /// <summary>
    /// The ways a query logic statement joins its statements.
    /// </summary>
    public enum QueryLogicStatementTypes
    {
        And,
        Or
    }
}
