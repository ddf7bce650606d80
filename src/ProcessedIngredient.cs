/*
 * Records one processed ingredient per model version and ingredient key as a vertex of class
 * ProcessedIngredients. ByVersionAndIngredient finds that vertex by Version and Key, or creates it
 * when there is none. The vertex constructor can also load the processed knots linked by
 * AssociatedIngredient edges. Aggregate merges the knots' object groups by key into _groups.
 * Calculate folds those groups into Value, Count and Units on the in-memory vertex, and
 * UpdateCalculationResults writes them to the database. The aggregate function travels through the
 * vertex field "AggregateFuntion" as JSON, or as "empty" when the ingredient has none.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Orient.Client;


namespace BIMBook
{
    /// <summary>
    /// This class wraps one processed ingredient of a model version.
    /// It aggregates the object groups of its processed knots.
    /// </summary>
    [Autodesk.DesignScript.Runtime.IsVisibleInDynamoLibrary(false)]
    public class ProcessedIngredient
    {
        private Book _owner;
        private ODocument _vertex;
        private List<ProcessedKnot> _knots;
        /// <summary>
        /// These are keyed by the keys of the knots' ObjectGroups; knots that share a key are
        /// merged into one entry.
        /// </summary>
        private Dictionary<string, AggregatedGroup> _groups;
        private AggregateFunction _aggFunction;


        internal ORID ORID
        {
            get
            {
                return _vertex.ORID;
            }
        }
        /// <summary>
        /// "Key" holds the ingredient's IndexedRecipeCode, and ByVersionAndIngredient looks the
        /// vertex up by it together with the version.
        /// </summary>
        internal string IndexedRecipeCode
        {
            get
            {
                return _vertex["Key"].ToString();
            }
        }
        internal string RecipeCode
        {
            get
            {
                return _vertex["RecipeCode"].ToString();
            }
        }
        internal string Name
        {
            get
            {
                return _vertex["Name"].ToString();
            }
        }

        internal string Remarks
        {
            get
            {
                return _vertex["Remarks"].ToString();
            }
        }
        internal string Value
        {
            get
            {
                return _vertex["Value"].ToString();
            }
        }
        internal string Units
        {
            get
            {
                return _vertex["Units"].ToString();
            }
        }

        /// <summary>
        /// A new list is built on each read, so adding to or removing from it leaves _groups
        /// unchanged.
        /// </summary>
        internal List<AggregatedGroup> Groups
        {
            get
            {
                return _groups.Values.ToList();
            }
        }

        internal ProcessedIngredient(Book Book)
        {
            _owner = Book;
            _vertex = null;
        }
        /// <summary>
        /// The new vertex starts with Units "Unknown", Count 0 and Value "0", and Calculate later
        /// starts its fold from these stored values. No knots are set here, so AddKnot must run
        /// before Aggregate.
        /// </summary>
        internal ProcessedIngredient(ModelVersion version, Ingredient baseIngredient)
        {
            _owner = baseIngredient.Owner;
            String units = "Unknown";


            if (_owner != null)
            {
                string AggFunction = "empty";
                _aggFunction = baseIngredient.AggregateFunction;
                // The "empty" marker is what the vertex constructor tests to decide whether to
                // rebuild a function.
                if (_aggFunction != null) AggFunction = _aggFunction.ToJson();

                _vertex = _owner.Database.Create.Vertex("ProcessedIngredients")
                    .Set("Name", baseIngredient.Name)
                    .Set("Description", baseIngredient.Description)
                    .Set("Remarks", baseIngredient.Remarks)
                    .Set("RecipeCode", baseIngredient.RecipeCode)
                    .Set("Key", baseIngredient.IndexedRecipeCode)
                    .Set("Units", units)
                    .Set("AggregateFuntion", AggFunction)
                    .Set("Count", 0)
                    .Set("Value", "0")
                    .Set("Version", version.ORID)
                .Run();
            }
        }
        /// <summary>
        /// With LightWeightCreation true, only the vertex and the aggregate function are set, and
        /// the knots and groups stay null. Recreate is only handed on to each ProcessedKnot that is
        /// loaded.
        /// </summary>
        internal ProcessedIngredient(Book Book, ODocument Vertex, bool LightWeightCreation, bool Recreate)
        {
            _owner = Book;
            _vertex = Vertex;
            if (_vertex["AggregateFuntion"] != null)
            {
                if(_vertex["AggregateFuntion"].ToString()!="empty")
                {
                    _aggFunction = new AggregateFunction(Book, _vertex["AggregateFuntion"].ToString());
                }
            }
            

            if (!LightWeightCreation)
            {
                if (_knots == null) _knots = new List<ProcessedKnot>();
                // The traverse follows the incoming AssociatedIngredient edges of this vertex and
                // keeps the ProcessedKnots vertices. Each one is then built as a ProcessedKnot
                // with true as its third argument.
                string traverse = new OTraverse().In("AssociatedIngredient").From(Vertex.ORID).WhereClass("ProcessedKnots").ToString();
                var knotVertices = Book.Database.Query(traverse);
                if (knotVertices.Count > 0)
                {
                    foreach (ODocument vertex in knotVertices)
                    {
                        ProcessedKnot processedKnot = new ProcessedKnot(Book, vertex, true, Recreate);
                        _knots.Add(processedKnot);

                        
                    }
                }
                // Groups are built right after the load, so a fully loaded ingredient can be
                // calculated at once.
                Aggregate();
            }
        }

        internal void AddKnot(ProcessedKnot knot)
        {
            if (_knots == null) _knots = new List<ProcessedKnot>();
            _knots.Add(knot);
        }
        /// <summary>
        /// Requires _knots to be set by a full load or by AddKnot. _groups is rebuilt from the
        /// knots on every run, so running Aggregate again gives the same groups.
        /// </summary>
        internal void Aggregate()
        {
            // Example: with a sum() function, two knots that each hold a group under one key, with
            // values "3" and "1.5", leave one group valued "4.5".
            _groups = new Dictionary<string, AggregatedGroup>();
            foreach (ProcessedKnot processedKnot in _knots)
            {
                foreach (KeyValuePair<string, AggregatedGroup> pair in processedKnot.ObjectGroups)
                {
                    
                   
                    if (!_groups.ContainsKey(pair.Key))
                    {
                        // Add information to a group
                        AggregatedGroup aggregatedGroup = new AggregatedGroup(pair.Value);
 
                        _groups.Add(pair.Key, aggregatedGroup); 
                    }
                    else
                    {
                        // When _aggFunction is null, Add keeps the first value and the first
                        // non-zero count it meets.
                        _groups[pair.Key].Add(pair.Value, _aggFunction);
                    }
                }
            }
        }

        /// <summary>
        /// Nothing is written to the vertex when there is no function, the formula is empty or no
        /// group exists, but the groups are still rebuilt.
        /// </summary>
        internal void Calculate()
        {
            Aggregate(); // Run aggregate: if aggfunction is empty aggregate would be called.
            if (_aggFunction != null)
            {
                if (_aggFunction.GroupFormula != "")
                {
                    if (_groups != null && _groups.Count > 0)
                    {
                        if (_aggFunction.GroupFormula == "firstOf()")
                        {
                            // firstOf() takes the group that the dictionary enumerates first.
                            _vertex["Value"] = _groups.Values.ToList()[0].Value;
                            _vertex["Count"] = _groups.Values.ToList()[0].Count;
                            _vertex["Units"] = _groups.Values.ToList()[0].Units;
                        }
                        else
                        {
                            // The fold starts from the vertex's stored Value and Count, which are
                            // "0" and 0 on a new vertex. count() and countunityvalue() add onto
                            // that stored count.
                            _vertex["Units"] = _groups.Values.ToList()[0].Units;
                            string newvalue = (string)_vertex["Value"];
                            int count = (int)_vertex["Count"];

                            bool first = true;
                            foreach (KeyValuePair<string, AggregatedGroup> pair in _groups)
                            {
                                switch (_aggFunction.GroupFormula)
                                {
                                    case "sum()":
                                        // The first group replaces the stored value, and later
                                        // groups add to it: groups "4.5" and "9" give "13.5".
                                        if (first) newvalue = pair.Value.Value;
                                        else newvalue = (double.Parse(newvalue) + double.Parse(pair.Value.Value)).ToString();
                                        break;
                                    case "count()":
                                        count = count + pair.Value.Count;
                                        newvalue = count.ToString();
                                        break;
                                    // This is weighted by each group's count: value 3 with count
                                    // 2, then value 6 with count 1, gives (3·2 + 6) / 3 = "4".
                                    case "avg()":
                                        if (first)
                                        {
                                            newvalue = pair.Value.Value;
                                            count = pair.Value.Count;
                                        }
                                        else
                                        {
                                            double x = double.Parse(newvalue) * count;
                                            count = count + pair.Value.Count;
                                            x = (x + double.Parse(pair.Value.Value) * pair.Value.Count) / count;
                                            newvalue = x.ToString();
                                        }
                                        break;
                                    case "countunityvalue()":
                                        count = count + pair.Value.Count;
                                        // The counts add, and the unity value comes from the
                                        // latest group: "2 x 3" then "1 x 9" gives "3 x 9".
                                        newvalue = count.ToString() + " x " + pair.Value.Value.Split(new[] { " x " }, StringSplitOptions.None).Last();
                                        break;
                                    default:
                                        break;
                                }
                                first = false;
                            }
                            // Only the in-memory vertex changes here; UpdateCalculationResults is
                            // what stores the result.
                            _vertex["Value"] = newvalue;
                            _vertex["Count"] = count;
                        }
                    }
                }
                
            }
        }
        internal void UpdateCalculationResults()
        {
            if (_owner != null)
            {
                string AggFunction = "Unknown";
                if (_aggFunction != null) AggFunction = _aggFunction.ToJson();

                // "Formula" gets the function's JSON, or "Unknown" when there is no function, and
                // Count, Value and Units are copied from the in-memory vertex.
                _owner.Database.Update(_vertex.ORID)
                    .Set("Count", _vertex["Count"])
                    .Set("Value", _vertex["Value"])
                    .Set("Units", _vertex["Units"])
                    .Set("Formula", AggFunction)
                    .Run();
            }

        }
        [Autodesk.DesignScript.Runtime.IsVisibleInDynamoLibrary(false)]
        public static ProcessedIngredient ByVersionAndIngredient(ModelVersion version, Ingredient ingredient)
        {

            // The lookup matches both the version's ORID and the ingredient's IndexedRecipeCode.
            // Repeated calls for the same pair therefore return the same stored record, which the
            // example graph relies on across its walls.
            var ingresults = version.Owner.Database.Select()
               .From("ProcessedIngredients")
               .Where("Version")
               .Equals(version.ORID)
               .And("Key")
               .Equals(ingredient.IndexedRecipeCode)
               .ToList();

            // The first match is wrapped lightweight, so its knots are not loaded; the other
            // branch stores a new vertex.
            if (ingresults.Count > 0) return new ProcessedIngredient(version.Owner, ingresults[0],true,true);
            else return new ProcessedIngredient(version, ingredient);
        }
    }
}
