/*
 * Builds a CAML View string from a DataStoreQuery. ConvertDataStoreQueryToCaml assembles the
 * Where, OrderBy, RowLimit and ViewFields parts and an optional recursive scope, and hands the
 * query tree to ConvertQueryStatementToCAML. That method dispatches by type: a condition statement
 * becomes a single Eq or BeginsWith element with a Text value, and a logic statement becomes an
 * And or Or element. A CAML And or Or takes exactly two children, so
 * PrepareQueryLogicStatementForQuery first folds longer lists into nested pairs, and each child is
 * converted back through the dispatcher. Unsupported operators and value types are logged and
 * thrown as ArgumentException.
 */
using System;
using System.Linq;
using System.Security;
using Dalmevel.DataModel.Data;
using Dalmevel.DataModel.Enums;
using Dalmevel.Utilities;

namespace Dalmevel.SharePointOnline
{
    /// <summary>
    /// Contains the logic to convert a DataStoreQuery object into valid CAML.
    /// </summary>
    public static class DataStoreQueryToCamlConverter
    {
        /// <summary>
        /// Format templates are filled from the inside out. The View's first slot takes the scope
        /// attribute, which is either empty or starts with a space, so the opening tag stays well
        /// formed.
        /// </summary>
        private const string CamlQueryView = @"<View{0}>{1}</View>";
        private const string CamlQueryQuery = @"<Query>{0}</Query>";
        private const string CamlQueryWhere = @"<Where>{0}</Where>";
        private const string CamlOrderBy = @"<OrderBy>{0}</OrderBy>";
        /// <summary>
        /// Every query sorts on the named field in descending order, so when the row limit applies,
        /// the most recently modified items are the ones returned.
        /// </summary>
        private const string CamlOrderByPart = @"<FieldRef Name='{0}' Ascending='FALSE'/>";
        private const string CamlRowLimit = @"<RowLimit>{0}</RowLimit>";
        private const string camlQueryViewScopeRecursive = @" Scope='Recursive'";

        private const string EqCommand = "Eq";
        private const string BeginsWithCommand = "BeginsWith";
        private const string AndCommand = "And";
        private const string OrCommand = "Or";

        private const string SharePointTypeText = "Text";

        /// <summary>
        /// Caps the rows that any generated query asks for; RowLimit exposes this cap to callers.
        /// </summary>
        private const int _RowLimit = 1000;

        public static int RowLimit { get { return _RowLimit; } }

        public static string ConvertDataStoreQueryToCaml(DataStoreQuery dataStoreQuery)
        {
            if (dataStoreQuery == null)
            {
                throw new ArgumentNullException("dataStoreQuery");
            }

            //Get Row Limit
            int rowLimit = _RowLimit;
            // Only a request from 1 to 999 lowers the limit. For example, 50 gives
            // <RowLimit>50</RowLimit>, while 0, a negative value or 5000 all give 1000.
            if (dataStoreQuery.ResultsToFetch > 0 && dataStoreQuery.ResultsToFetch < _RowLimit)
            {
                rowLimit = dataStoreQuery.ResultsToFetch;
            }
            string rowLimitPart = string.Format(CamlRowLimit, rowLimit);

            //Build the order part
            string orderByPart = string.Format(CamlOrderByPart, "Modified");
            string orderByMarkup = string.Format(CamlOrderBy, orderByPart);

            //Build the where part
            string whereQuery = ConvertQueryStatementToCAML(dataStoreQuery.Query);
            // The whole condition tree becomes the Where body; a null Query throws
            // ArgumentNullException from the dispatcher.
            string wherePart = string.Format(CamlQueryWhere, whereQuery);

            //Build the entire query
            string queryPart = string.Format(CamlQueryQuery, wherePart + orderByMarkup);

            //Build the entire query including the order by and parameters
            string fullQueryPart = queryPart + rowLimitPart;

            //Check Scope
            string viewScope = dataStoreQuery.Recursive ? camlQueryViewScopeRecursive : string.Empty;

            //Build View Fields
            string viewFields = "<ViewFields>";
            // These three fields are always requested, whatever MetadataToReturn holds.
            viewFields += string.Format("<FieldRef Name='{0}'/>", "FileLeafRef");
            viewFields += string.Format("<FieldRef Name='{0}'/>", "FileRef");
            viewFields += string.Format("<FieldRef Name='{0}'/>", "Modified");
            foreach (string metadataName in dataStoreQuery.MetadataToReturn)
            {
                switch (metadataName)
                {
                    // Names matching the fixed fields are skipped so they are not requested twice;
                    // any other name is appended as given, in list order.
                    case "FileLeafRef": break; //Already added
                    case "FileRef": break; //Already added
                    case "Modified": break; //Already added
                    default:
                        {
                            viewFields += string.Format("<FieldRef Name='{0}'/>", metadataName);
                            break;
                        }
                }
            }
            viewFields += "</ViewFields>";

            //Build out the CAML string
            string camlStringResult = string.Format(CamlQueryView, viewScope, fullQueryPart + viewFields);

            // The result has the shape <View
            // Scope='Recursive'><Query><Where>…</Where><OrderBy>…</OrderBy></Query><RowLimit>n</RowLimit><ViewFields>…</ViewFields></View>,
            // without the Scope attribute when Recursive is false.
            return camlStringResult;
        }
        /// <summary>
        /// Dispatches on the runtime type: a condition goes to the condition converter, and
        /// anything else is cast to a logic statement. A statement of neither type casts to null
        /// and ends in ArgumentNullException there.
        /// </summary>
        private static string ConvertQueryStatementToCAML(QueryStatement queryStatement)
        {
            if (queryStatement == null)
            {
                throw new ArgumentNullException("queryStatement");
            }

            QueryConditionStatement queryConditionStatement = queryStatement as QueryConditionStatement;
            if(queryConditionStatement != null)
            {
                return ConvertQueryConditionStatementToCAML(queryConditionStatement);
            }

            return ConvertQueryLogicStatementToCAML(queryStatement as QueryLogicStatement);
        }

        /// <summary>
        /// Emits one comparison element. For example, BeginsWith on Title with the value a&amp;b
        /// gives &lt;BeginsWith&gt;&lt;FieldRef Name='Title'/&gt;&lt;Value
        /// Type='Text'&gt;a&amp;amp;b&lt;/Value&gt;&lt;/BeginsWith&gt;.
        /// </summary>
        private static string ConvertQueryConditionStatementToCAML(QueryConditionStatement queryConditionStatement)
        {
            if (queryConditionStatement == null)
            {
                throw new ArgumentNullException("queryConditionStatement");
            }

            string sharePointCommand = string.Empty;
            switch (queryConditionStatement.QueryConditionStatementType)
            {
                case QueryConditionStatementTypes.Eq:
                    {
                        sharePointCommand = EqCommand;
                        break;
                    }
                case QueryConditionStatementTypes.BeginsWith:
                    {
                        sharePointCommand = BeginsWithCommand;
                        break;
                    }
                default:
                    {
                        Logger.Log(LogLevels.Error, "Unknown query command specified");
                        throw new ArgumentException("Unknown query command specified", "queryConditionStatement");
                    }
            }

            string sharePointValueType = string.Empty;
            // Only string values are accepted, and all of them are sent with the Text value type.
            if (queryConditionStatement.Value is string)
            {
                sharePointValueType = SharePointTypeText;
            }
            else
            {
                Logger.Log(LogLevels.Error, "Unsupported query value type");
                throw new ArgumentException("Unsupported query value type", "queryConditionStatement");
            }

            // The value passes through SecurityElement.Escape, so characters such as <, & and
            // quotes become entities and cannot break the surrounding XML.
            return string.Format(
                "<{0}><FieldRef Name='{1}'/><Value Type='{2}'>{3}</Value></{0}>",
                sharePointCommand,
                queryConditionStatement.FieldName,
                sharePointValueType,
                SecurityElement.Escape((string)queryConditionStatement.Value)
            );
        }

        /// <summary>
        /// Produces an And or Or element that wraps exactly two converted children. Each child is
        /// converted recursively, so nested logic statements are paired the same way.
        /// </summary>
        private static string ConvertQueryLogicStatementToCAML(QueryLogicStatement queryLogicStatement)
        {
            if (queryLogicStatement == null)
            {
                throw new ArgumentNullException("queryLogicStatement");
            }

            // Pairing runs before the operator is checked, and it rewrites the caller's own
            // statement list rather than a copy.
            QueryLogicStatement pairedQueryLogicStatement = PrepareQueryLogicStatementForQuery(queryLogicStatement);

            string sharePointCommand = string.Empty;
            switch (queryLogicStatement.QueryLogicStatementType)
            {
                case QueryLogicStatementTypes.And:
                    {
                        sharePointCommand = AndCommand;
                        break;
                    }
                case QueryLogicStatementTypes.Or:
                    {
                        sharePointCommand = OrCommand;
                        break;
                    }
                default:
                    {
                        Logger.Log(LogLevels.Error, "Unknown query command specified");
                        throw new ArgumentException("Unknown query command specified", "queryLogicStatement");
                    }
            }

            return string.Format(
                "<{0}>{1}{2}</{0}>",
                sharePointCommand,
                ConvertQueryStatementToCAML(pairedQueryLogicStatement.QueryStatements[0]),
                ConvertQueryStatementToCAML(pairedQueryLogicStatement.QueryStatements[1])
            );
        }

        /// <summary>
        /// Reduces a list of more than two statements to exactly two by repeatedly moving the first
        /// two into a new child of the same type and appending that child at the end.
        /// </summary>
        private static QueryLogicStatement PrepareQueryLogicStatementForQuery(QueryLogicStatement queryLogicStatement)
        {
            if (queryLogicStatement == null)
            {
                throw new ArgumentNullException("queryLogicStatement");
            }

            // Fewer than two children cannot form a binary And or Or, so zero or one child throws.
            if (queryLogicStatement.QueryStatements.Count < 2)
            {
                throw new ArgumentException("QueryLogicStatement must contain two or more QueryStatements to form a valid logic statement.", "queryLogicStatement");
            }
                      
            // For [A, B, C, D], A and B go into child AB, giving [C, D, AB]; then C and D go into
            // CD, giving [AB, CD], which renders as <And><And>A B</And><And>C D</And></And>. [A,
            // B, C] becomes [C, AB].
            while (queryLogicStatement.QueryStatements.Count > 2)
            {
                QueryLogicStatement queryLogicStatementTempChild = new QueryLogicStatement(queryLogicStatement.QueryLogicStatementType);

                queryLogicStatementTempChild.QueryStatements.Add(queryLogicStatement.QueryStatements[0]);
                queryLogicStatementTempChild.QueryStatements.Add(queryLogicStatement.QueryStatements[1]);
                // The child is appended before the two originals are removed; removing index 0
                // twice drops the first two entries.
                queryLogicStatement.QueryStatements.Add(queryLogicStatementTempChild);
                queryLogicStatement.QueryStatements.RemoveAt(0);
                queryLogicStatement.QueryStatements.RemoveAt(0);
            }

            return queryLogicStatement;
        }

    }
}
