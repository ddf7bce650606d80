/*
 * Reads an aggregate definition vertex from the book's database. The flag and matching-value
 * fields are read straight from the stored document. The constructor resolves the linked parameter
 * and builds the next definition along the NextUnitedBy chain, so one construction loads the whole
 * chain.
 */
using Autodesk.DesignScript.Runtime;
using Orient.Client;
using System.Collections.Generic;

namespace BIMBook
{
    public class AggregateDefinition
    {
        private ODocument _vertex = null;
        private RevitParameter _parameter;
        private AggregateDefinition _next = null;
        private Book _owner;

        internal RevitParameter Parameter { get { return _parameter; } }

        internal string Name { get { return _vertex["Name"].ToString(); } }

        public bool AggregateAuto
        {
            get { return (bool)_vertex["AggregateAuto"]; }
        }

        public bool AggregateOnEstimateCode
        {
            get { return (bool)_vertex["AggregateOnEstimateCode"]; }
        }

        public string MatchingValue
        {
            get { 
                // A document without a MatchingValue field yields null instead of a cast failure.
                if (_vertex["MatchingValue"] == null) return null;
                else return (string)_vertex["MatchingValue"]; 
            }
        }

        [IsVisibleInDynamoLibrary(false)]
        internal AggregateDefinition(Book Book, ODocument Definition)
        {
            _owner = Book;
            _vertex = Definition;
            // Only the first Parameters vertex reached is kept; with none, Parameter stays null.
            string sqlQuery = new OTraverse(Definition.ORID).Out("OnParameter").WhereClass("Parameters").ToString();
            List<ODocument> docParams = _owner.Database.Query(sqlQuery);
            if (docParams.Count > 0)
            {
                _parameter = RevitParameter.ByParameterDoc(_owner, docParams[0]);
            }
            sqlQuery = new OTraverse(Definition.ORID).Out("NextUnitedBy").ToString();
            List<ODocument> docAggrDef = _owner.Database.Query(sqlQuery);
            // The traversal result starts with this definition itself, so index 1 is the next one;
            // a count of one means the chain ends here.
            if (docAggrDef.Count > 1) _next = new AggregateDefinition(_owner, docAggrDef[1]); 
        }

        public AggregateDefinition Next() { return _next; }
    }
}
