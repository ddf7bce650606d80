using System;
using System.Collections.Generic;
using System.Linq;
using Orient.Client;
using System.Collections;
using System.Security.AccessControl;
using System.Security.Permissions;


namespace BIMBook
{
    public class baseItem
    {
        
        internal ODocument _vertex;
        private baseItem _parent;
        private object _owner;
        internal baseItem Parent
        {
            get
            {
                return _parent;
            }
        }
        internal ORID ORID
        {
            get
            {
                return _vertex.ORID;
            }
        }
        /// <summary>
        /// The owner is either a database or a book. In the book case the book's connection is
        /// used, and no owner yields null.
        /// </summary>
        internal ODatabase Database
        {
            get
            {
                if (_owner == null) return null;
                else if (_owner.GetType() == typeof(ODatabase)) return (ODatabase)_owner;
                else return ((Book)_owner).Database;
            }
        }
        [Autodesk.DesignScript.Runtime.IsVisibleInDynamoLibrary(false)]
        internal baseItem(ODatabase Owner)
        {
            _owner = Owner;
            _vertex = null;
        }
        [Autodesk.DesignScript.Runtime.IsVisibleInDynamoLibrary(false)]
        internal baseItem(Book Owner)
        {
            _owner = Owner;
            _vertex = null;
        }
        [Autodesk.DesignScript.Runtime.IsVisibleInDynamoLibrary(false)]
        internal baseItem(Book Owner, ODocument Vertex)
        {
            _owner = Owner;
            _vertex = Vertex;
        }
        internal void SetParent(baseItem parent)
        {
            _parent = parent;
        }
        /// <summary>
        /// This is null when the item is owned directly by a database.
        /// </summary>
        public Book Owner
        {
            get
            {
                if (_owner.GetType() == typeof(Book)) return (Book)_owner;
                else return null;
            }
        }
        public string Name
        {
            get
            {
                return _vertex["Name"].ToString();
            }
        }
        public string Description
        {
            get
            {
                return _vertex["Description"].ToString();
            }
        }

        internal void Update(JSONbaseItemDef Definition)
        {
            if (_owner != null)
            {
                this.Database.Update(this.ORID)
                 .Set("Name", Definition.Name)
                 .Set("Description", Definition.Description)
                .Run();
            }
        }
    }

    /// <summary>
    /// Contains the concept of an aggregate function. 
    /// </summary>
    /// <remarks>
    ///  An aggregation can have a formula e.g "sum()" or "count()" etc. which many be used to aggregate values on the obtained groups.
    /// </remarks>
    public class AggregateFunction
    {
        /// <summary>
        /// Parent infrastructure cost book. from which reposititories are relayed.
        /// </summary>
        private Book _parent;
        private ODocument _vertex;
        private bool _definedByVertex;
        private JSONAggregateFunctionDef _definition;

        /// <summary>
        /// A function is defined either by a stored vertex or by deserialized JSON, and every
        /// getter reads from whichever source was used.
        /// </summary>
        internal string ORID
        {
            get
            {
                if (_definedByVertex) return (string)_vertex.ORID.RID;
                else return _definition.ORID;
            }
        }
        internal string GroupFormula
        {
            get
            {
                if (_definedByVertex) return _vertex["Formula"].ToString();
                else return _definition.Formula;
            }
        }
        internal string Name
        {
            get
            {
                if (_definedByVertex) return _vertex["Name"].ToString();
                else return _definition.Name;
            }
        }
        internal string Description
        {
            get
            {
                if (_definedByVertex) return _vertex["Description"].ToString();
                else return _definition.Description;
            }
        }
        internal AggregateFunction(Book Book, ODocument AggregateFunctionDoc)
        {
            _parent = Book;
            _vertex = AggregateFunctionDoc;
            _definedByVertex = true;
        }
        /// <summary>
        /// A function built from JSON keeps no reference to the book.
        /// </summary>
        internal AggregateFunction(Book Book, string JsonDefinition)
        {
            _definition = Newtonsoft.Json.JsonConvert.DeserializeObject<JSONAggregateFunctionDef>(JsonDefinition);
            _definedByVertex = false;
        }
        internal string ToJson()
        {
            // A vertex-based function is snapshotted into a definition at each call, so the JSON
            // reflects the current vertex fields.
            if (_definedByVertex) _definition = new JSONAggregateFunctionDef(this);
            return Newtonsoft.Json.JsonConvert.SerializeObject(_definition);
        }
    }
    internal class AggregatedGroup
    {
        [Newtonsoft.Json.JsonProperty("AggregateValue")]
        private string _aggregateValue;
        [Newtonsoft.Json.JsonProperty("Value")]
        private string _value;
        [Newtonsoft.Json.JsonProperty("Count")]
        private int _count;
        [Newtonsoft.Json.JsonProperty("Unit")]
        private string _units;
        [Newtonsoft.Json.JsonIgnore]
        private List<ProcessedObject> _objects;

        
        [Newtonsoft.Json.JsonIgnore]
        public List<ProcessedObject> Objects
        {
            get
            {
                return _objects;
            }
           
        }
        [Newtonsoft.Json.JsonIgnore]
        internal string Value
        {
            get
            {
                return _value;
            }
          
        }
        [Newtonsoft.Json.JsonIgnore]
        internal int Count
        {
            get
            {
                return _count;
            }
            
        }
        [Newtonsoft.Json.JsonIgnore]
        internal string Units
        {
            get
            {
                return _units;
            }
         
        }
        [Newtonsoft.Json.JsonIgnore]
        internal string AggregateValue
        {
            get
            {
                return _aggregateValue;
            }
           
        }
        internal void SetValue(string Value)
        {
            _value = Value;
        }
        internal void AddObject(ProcessedObject Object)
        {
            _objects.Add(Object);
        }
        internal void AddRange(AggregatedGroup Group)
        {
            _objects.AddRange(Group._objects);
        }
        /// <summary>
        /// The parameterless constructor leaves _objects null. This covers groups deserialized from
        /// stored results, whose object list is JSON-ignored.
        /// </summary>
        internal AggregatedGroup()
        {

        }
        /// <summary>
        /// A new group starts with value "0" and count 0. So the null checks in Add and Calculate
        /// only apply to groups created by the copy constructor or by deserialization.
        /// </summary>
        internal AggregatedGroup(string AggregateOnValue)
        {
            _objects = new List<ProcessedObject>();
            _aggregateValue = AggregateOnValue;
            _count = 0;
            _value = "0";
            _units = "";
        }
        /// <summary>
        /// Makes a shallow copy: the object list is new, but it holds the same ProcessedObject
        /// instances.
        /// </summary>
        internal AggregatedGroup(AggregatedGroup toCopy)
        {
            if (toCopy.Objects != null)
            {
                _objects = new List<ProcessedObject>();
                _objects.AddRange(toCopy.Objects);
            }
            _aggregateValue = toCopy._aggregateValue;
            _count = toCopy.Count;
            _value = toCopy.Value;
            _units = toCopy.Units;

        }
        /// <summary>
        /// Merges another group with the same key into this one. Objects are concatenated, and the
        /// value is combined according to the formula. Units always take the merged group's units.
        /// </summary>
        internal void Add(AggregatedGroup toAdd, AggregateFunction function)
        {
            _units = toAdd.Units;
            if(toAdd.Objects != null)
            {
                _objects.AddRange(toAdd.Objects);
            }
            
            if (function != null && function.GroupFormula != "")
            {
                switch (function.GroupFormula)
                {
                    // Values are stored as strings and re-parsed with the current culture on each
                    // merge. Merging "2.5" into "1.5" gives "4".
                    case "sum()":
                        if (_value == null) _value = toAdd.Value;
                        else _value = (double.Parse(_value) + double.Parse(toAdd.Value)).ToString();
                        break;
                    // Counts add. A group with count 3 merged with one of count 2 gives a count of
                    // 5, and the value becomes "5".
                    case "count()":
                        _count = _count + toAdd.Count;
                        _value = _count.ToString();
                        break;
                    case "avg()":
                        if (_value == null)
                        {
                            _value = toAdd.Value;
                            _count = toAdd.Count;
                        }
                        else
                        {
                            double x = double.Parse(_value) * _count;
                            _count = _count + toAdd.Count;
                            x = (x + double.Parse(toAdd.Value) * toAdd.Count) / _count;
                            _value = x.ToString();
                        }
                        break;
                    // The counts add, and the unity value is the added group's: "2 x 12" merged
                    // with "1 x 5" gives "3 x 5".
                    case "countunityvalue()":
                        _count = _count + toAdd.Count;
                        _value = _count.ToString() + " x " + toAdd.Value.Split(new[] { " x " }, StringSplitOptions.None).Last();
                        break;
                    // firstOf() keeps the value already held and only fills it when it is null.
                    case "firstOf()":
                        if (_value == null) _value = toAdd.Value;
                        break;
                    default:

                        break;
                }
            }
            else
            {
                // With no function or no formula, the first non-null value and the first non-zero
                // count are kept.
                if (_value == null) _value = toAdd.Value;
                if(_count==0)_count = toAdd.Count;
                _units = toAdd.Units;
            }
            

        }
        internal void Calculate(AggregateFunction AggregateFunction, Calculation Calculation)
        {
            if(AggregateFunction == null)
            {
                _value = Calculation.Calculate(_objects[0]);
            }
            else if (AggregateFunction.GroupFormula == "" || AggregateFunction.GroupFormula == "firstOf()") 
            {
                _value = Calculation.Calculate(_objects[0]);
            }
            else
            {
                if (_objects == null) return;
                _units = Calculation.Units;
                foreach (ProcessedObject processedObject in _objects)
                {
                    string Tmp = Calculation.Calculate(processedObject);
                    // A null calculation result is skipped, so it affects neither the value nor
                    // the count.
                    if (Tmp != null)
                    {
                        switch (AggregateFunction.GroupFormula)
                        {
                            case "sum()":
                                if (_value == null) _value = Tmp;
                                else _value = (double.Parse(_value) + double.Parse(Tmp)).ToString();
                                break;
                            case "count()":
                                // For count() each object's calculation result must parse as an
                                // integer, and the results are summed. Two objects returning "1"
                                // and "3" give a count of 4.
                                _count += int.Parse(Tmp);
                                _value = _count.ToString();
                                break;
                            // This keeps a running mean. For results 2 then 4: after the first,
                            // value is 2 with count 1. For the second, x = 2*1 = 2, count becomes
                            // 2, and the value is (2+4)/2 = 3.
                            case "avg()":
                                if (_value == null)
                                {
                                    _value = Tmp;
                                    _count = 1;
                                }
                                else
                                {
                                    double x = double.Parse(_value) * _count;
                                    _count = _count + 1;
                                    x = (x + double.Parse(Tmp)) / Count;
                                    _value = x.ToString();
                                }
                                break;
                            // The text becomes "<count> x <last result>". For example, three
                            // objects whose last result is "1.2" give "3 x 1.2".
                            case "countunityvalue()":
                                _count = _count + 1;
                                _value = _count.ToString() + " x " + Tmp;
                                break;
                            default:

                                break;
                        }
                    }


                }
            }
            
        }
    }
    internal class JSONAggregateFunctionDef
    {
        [Newtonsoft.Json.JsonProperty("ORID")]
        internal string ORID;
        [Newtonsoft.Json.JsonProperty("Name")]
        internal string Name;
        [Newtonsoft.Json.JsonProperty("Description")]
        internal string Description;
        [Newtonsoft.Json.JsonProperty("Formula")]
        internal string Formula;

        internal JSONAggregateFunctionDef()
        {

        }
        internal JSONAggregateFunctionDef(AggregateFunction Vertex)
        {
            ORID = Vertex.ORID;
            Name = Vertex.Name;
            Description = Vertex.Description;
            Formula = Vertex.GroupFormula;
        }
    }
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
        private Dictionary<string, AggregatedGroup> _groups;
        private AggregateFunction _aggFunction;


        internal ORID ORID
        {
            get
            {
                return _vertex.ORID;
            }
        }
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
        internal ProcessedIngredient(ModelVersion version, Ingredient baseIngredient)
        {
            _owner = baseIngredient.Owner;
            String Uni = "Unknown";


            if (_owner != null)
            {
                string AggFunction = "empty";
                _aggFunction = baseIngredient.AggregateFunction;
                if (_aggFunction != null) AggFunction = _aggFunction.ToJson();

                // The field name "AggregateFuntion" must stay spelt exactly like this, because the
                // vertex constructor reads the same key.
                _vertex = _owner.Database.Create.Vertex("ProcessedIngredients")
                    .Set("Name", baseIngredient.Name)
                    .Set("Description", baseIngredient.Description)
                    .Set("Remarks", baseIngredient.Remarks)
                    .Set("RecipeCode", baseIngredient.RecipeCode)
                    .Set("Key", baseIngredient.IndexedRecipeCode)
                    .Set("Units", Uni)
                    .Set("AggregateFuntion", AggFunction)
                    .Set("Count", 0)
                    .Set("Value", "0")
                    .Set("Version", version.ORID)
                .Run();
            }
        }
        /// <summary>
        /// A lightweight load reads only the vertex and skips the knots, so _knots stays null and
        /// Aggregate/Calculate cannot be used on this instance.
        /// </summary>
        internal ProcessedIngredient(Book Book, ODocument Vertex, bool LightWeightCreation, bool Recreate)
        {
            _owner = Book;
            _vertex = Vertex;
            // The stored function is rebuilt from its JSON text unless the field is missing or
            // holds "empty".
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
            _groups = new Dictionary<string, AggregatedGroup>();
            foreach (ProcessedKnot processedKnot in _knots)
            {
                foreach (KeyValuePair<string, AggregatedGroup> pair in processedKnot.ObjectGroups)
                {
                    
                   
                    // The first knot to produce a key contributes a copy of its group, so merging
                    // later knots' groups into it never changes the knot's own group.
                    if (!_groups.ContainsKey(pair.Key))
                    {
                        // Add information to a group
                        AggregatedGroup aggregatedGroup = new AggregatedGroup(pair.Value);
 
                        _groups.Add(pair.Key, aggregatedGroup); 
                    }
                    else
                    {
                        _groups[pair.Key].Add(pair.Value, _aggFunction);
                    }
                }
            }
        }

        internal void Calculate()
        {
            // Calculate always aggregates first, so the ingredient totals build on the merged
            // per-key groups.
            Aggregate(); // Run aggregate: if aggfunction is empty aggregate would be called.
            if (_aggFunction != null)
            {
                if (_aggFunction.GroupFormula != "")
                {
                    if (_groups != null && _groups.Count > 0)
                    {
                        // firstOf() copies value, count and units from the first group in the
                        // dictionary's enumeration order.
                        if (_aggFunction.GroupFormula == "firstOf()")
                        {
                            _vertex["Value"] = _groups.Values.ToList()[0].Value;
                            _vertex["Count"] = _groups.Values.ToList()[0].Count;
                            _vertex["Units"] = _groups.Values.ToList()[0].Units;
                        }
                        else
                        {
                            _vertex["Units"] = _groups.Values.ToList()[0].Units;
                            // Accumulation starts from the stored Value and Count. count() and
                            // countunityvalue() therefore add to what is already on the vertex,
                            // while sum() and avg() reset on the first group.
                            string newvalue = (string)_vertex["Value"];
                            int count = (int)_vertex["Count"];

                            bool first = true;
                            foreach (KeyValuePair<string, AggregatedGroup> pair in _groups)
                            {
                                switch (_aggFunction.GroupFormula)
                                {
                                    case "sum()":
                                        if (first) newvalue = pair.Value.Value;
                                        else newvalue = (double.Parse(newvalue) + double.Parse(pair.Value.Value)).ToString();
                                        break;
                                    case "count()":
                                        count = count + pair.Value.Count;
                                        newvalue = count.ToString();
                                        break;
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
                                        newvalue = count.ToString() + " x " + pair.Value.Value.Split(new[] { " x " }, StringSplitOptions.None).Last();
                                        break;
                                    default:
                                        break;
                                }
                                first = false;
                            }
                            // Results change only the in-memory vertex. UpdateCalculationResults
                            // writes them to the database.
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

                // The aggregate function is written under "Formula", while the create path writes
                // it under "AggregateFuntion".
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

            // An ingredient result is unique per model version and indexed recipe code. An
            // existing vertex is reused lightweight, and a new one is created only when none is
            // found.
            var ingresults = version.Owner.Database.Select()
               .From("ProcessedIngredients")
               .Where("Version")
               .Equals(version.ORID)
               .And("Key")
               .Equals(ingredient.IndexedRecipeCode)
               .ToList();

            if (ingresults.Count > 0) return new ProcessedIngredient(version.Owner, ingresults[0],true,true);
            else
            {
                ProcessedIngredient newIngredient = new ProcessedIngredient(version, ingredient);
                return newIngredient;
            }
        }
    }
    [Autodesk.DesignScript.Runtime.IsVisibleInDynamoLibrary(false)]
    public class ProcessedKnot
    {
        [Newtonsoft.Json.JsonIgnore]
        private Book _owner;
        [Newtonsoft.Json.JsonIgnore]
        private ODocument _vertex;
        [Newtonsoft.Json.JsonIgnore]
        private BIKnot _knot;
        [Newtonsoft.Json.JsonIgnore]
        private Dictionary<string, AggregatedGroup> _ObjectGroups;
        [Newtonsoft.Json.JsonIgnore]
        private ProcessedIngredient _processedIngredient;
        [Newtonsoft.Json.JsonIgnore]
        private Calculation _calculation;

        internal Dictionary<string, AggregatedGroup> ObjectGroups
        {
            get
            {
                return _ObjectGroups;
            }
        }

        internal ORID ORID
        {
            get
            {
                return _vertex.ORID;
            }
        }
        internal Book Owner
        {
            get
            {
                return _owner;
            }
        }
        internal ProcessedIngredient ProcessedIngredient
        {
            get
            {
                return _processedIngredient;
            }
        }
        internal string Key
        {
            get
            {
                return _vertex["Key"].ToString();
            }
        }
        private ProcessedKnot(Book Book, BIKnot Knot)
        {
            _owner = Book;
            _knot = Knot;
        }
        internal ProcessedKnot(Book Book, ODocument Vertex, bool LightWeightCreation, bool Recalculate)
        {
            _vertex = Vertex;

            var newContent = (string)_vertex["Calculation"];
            JSONCalculationDef JSONCalcDef=Newtonsoft.Json.JsonConvert.DeserializeObject<JSONCalculationDef>(newContent);
            // The calculation is always rebuilt from the JSON stored on the vertex, even on a
            // lightweight load, so Calculate can run without the IC knot.
            _calculation = new Calculation(Book, JSONCalcDef,false);
            _owner = Book;
            if (!LightWeightCreation)
            {

                // The BI knot is loaded before the objects because AddObject reads
                // _knot.Ingredient to choose each object's group key.
                string traverse = new OTraverse().Out("BasedOnBIKnot").From(Vertex.ORID).WhereClass("BIKnots").ToString();
                var knot = Book.Database.Query(traverse);
                if (knot.Count > 0) _knot = new BIKnot(Book, knot[0], false);
                 
                traverse = new OTraverse().Out("AssociatedIngredient").From(Vertex.ORID).WhereClass("ProcessedIngredients").ToString();
                var ing = Book.Database.Query(traverse);
                // The ingredient is loaded lightweight, so it does not traverse back to its knots
                // and this load cannot recurse.
                if (ing.Count > 0) _processedIngredient = new ProcessedIngredient(Book, ing[0], true,Recalculate);
                    
                

                //fetch included elements
                traverse = new OTraverse().Out("ContainsObject").From(_vertex.ORID).WhereClass("ProcessedObjects").ToString();
                var qResult = Book.Database.Query(traverse);
                ODocument oDoc = null;
                for (int i = 0; i < qResult.Count; i++)
                {
                    oDoc =  qResult[i];
                    ProcessedObject po = new ProcessedObject(this, oDoc);
                    
                    // Fetch Parameters to processed objects
                    traverse = new OTraverse().Out("HasProcessedParameter").From(po.ORID).WhereClass("ProcessedParameters").ToString();
                    IEnumerable<ODocument> qvResult = _owner.Database.Query(traverse);

                    ODocument k;
                    // Only vertices of class ProcessedParameters become parameters. Parameters are
                    // keyed by name on the object.
                    for (int ik = 0; ik < qvResult.Count(); ik++)
                    {
                        k = qvResult.ElementAt(ik);
                        if (k.OClassName == "ProcessedParameters")
                        {
                            ProcessedParameter pm = new ProcessedParameter(po, k);
                            po.AddParameter(pm, ParamDicOption.byName);
                        }
                    }
                    // The parameters are loaded first, since grouping by a parameter value reads
                    // them. The associated processed ingredient supplies the recipe code used as a
                    // group key, so a knot with contained objects relies on the AssociatedIngredient
                    // edge being found.
                    AddObject(po, _processedIngredient.RecipeCode);

                   
                }
                    
                    
                
            }
            // Stored results are reused only when they are present, not the "empty" marker written
            // by Store/Update, and no recalculation is asked for. Otherwise the groups come from
            // the objects added above, or stay null on a lightweight load.
            if (_vertex["Results"] != null)
            {
                if(_vertex["Results"].ToString() != "empty" && !Recalculate)
                {
 

                _ObjectGroups = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, AggregatedGroup>>(_vertex["Results"].ToString());
                }
            }
            



        }

        /// <summary>
        /// This Node constructs a processed knot from a given model version and BI knot.
        /// It returns the knot with the calculation of the matching IC knot, or null when no IC knot
        /// fits the discipline, design phase and option of the model version.
        /// </summary>
        [Autodesk.DesignScript.Runtime.IsVisibleInDynamoLibrary(false)]
        public static ProcessedKnot ByVersionAndBIKnot(ModelVersion version, BIKnot knot)
        {
            // The knot is created without a vertex. It is persisted only later, by Store.
            ProcessedKnot retPK = new ProcessedKnot(version.Owner, knot);
            List<ICKnot> knotList = new List<ICKnot>();
            string traverse = new OTraverse(knot.ORID)
                .Out("NeedsWhat","DefinedBy").WhereClass("ICKnots").ToString();

            var qResult = version.Owner.Database.Query(traverse);
            if (qResult.Count > 0)
            {
                // Only the first IC knot reached through NeedsWhat/DefinedBy is considered. If
                // that one does not match the version's discipline, design phase and option, the
                // result is null even when other IC knots exist.
                ICKnot ickn = new ICKnot(version.Owner, qResult[0], knot.Ingredient);

                bool check = ickn.HasDiscipline(version.Discipline) && ickn.HasDesignPhase(version.DesignPhase) && ickn.HasModelOption(version.ProjectOption);
                if (check)
                {
                    retPK.SetCalculation(ickn.Calculation);
                    return retPK;
                }
            }
            return null; 



        }
        public static void CreateIngredientEdge(ProcessedKnot knot, ProcessedIngredient ingredient)
        {
            if(ingredient!= null && knot!=null)
            {
                knot.Owner.Database.Create.Edge("AssociatedIngredient")
                       .From(knot.ORID)
                       .To(ingredient.ORID).Run();
            }
        }
        /// <summary>
        /// A null calculation is ignored. Groups are recalculated only once objects have been
        /// added, and the database is written only when the knot already has a vertex.
        /// </summary>
        internal void SetCalculation(Calculation Calculation)
        {
            if (Calculation != null)
            {
                _calculation = Calculation;
                if (_ObjectGroups != null) Calculate();
                if (_vertex != null)  Update() ;
            }
        }

        internal void AddObject(ProcessedObject Object, string RecipeCode)
        {
            AggregatedGroup aggregation=null;
            string aggregateValue = "All";
            // Objects fall into one group named "All" unless the ingredient's aggregate definition
            // asks for grouping by estimate code or by a parameter value. Grouping by estimate
            // code takes precedence.
            if (_ObjectGroups == null)
            {
                _ObjectGroups = new Dictionary<string, AggregatedGroup>();
            }
            if (_knot.Ingredient.AggregateDefinition != null)
            { 
                if (_knot.Ingredient.AggregateDefinition.AggregateOnEstimateCode)
                {
                    aggregateValue = RecipeCode;
                }
                else if (_knot.Ingredient.AggregateDefinition.AggregateAuto)
                {
                    string n = _knot.Ingredient.AggregateDefinition.Parameter.NameInDb;
                    // The group key is the object's value for that parameter, so objects without
                    // the parameter depend on what ParameterValue returns for a missing name.
                    aggregateValue = Object.ParameterValue(n).Value;
                }
            }
            if (!_ObjectGroups.ContainsKey(aggregateValue))
            {
                aggregation = new AggregatedGroup(aggregateValue);
                _ObjectGroups.Add(aggregateValue, aggregation);
                
            }else
            {
                aggregation = _ObjectGroups[aggregateValue];
                
            }
            aggregation.AddObject(Object);

            
        }

        /// <summary>
        /// Each group is recalculated from its objects with the ingredient's aggregate function.
        /// Groups stay separate here and are combined per key later by
        /// ProcessedIngredient.Aggregate.
        /// </summary>
        internal void Calculate()
        {
            if (_ObjectGroups != null)
            {
                foreach (AggregatedGroup group in _ObjectGroups.Values)
                {
                    group.Calculate(_knot.Ingredient.AggregateFunction, _calculation);
                }

            }
        }

        [Autodesk.DesignScript.Runtime.IsVisibleInDynamoLibrary(false)]
        public void Store(ModelVersion version, ProcessedIngredient ingredient)
        {
            if (_owner != null)
            {
                // "empty" marks a knot without groups. The vertex constructor checks for this
                // marker and skips deserialization when it finds it.
                string aggGroupResults = "empty";
                if (_ObjectGroups != null && _ObjectGroups.Count > 0) aggGroupResults = Newtonsoft.Json.JsonConvert.SerializeObject(_ObjectGroups);

                string calcString = Newtonsoft.Json.JsonConvert.SerializeObject(new JSONCalculationDef(_calculation));
                  // The vertex must be created before the edges, because ORID reads _vertex.
                  _vertex = _owner.Database.Create.Vertex("ProcessedKnots")
                        .Set("Key", _knot.Ingredient.FullCode)
                        .Set("MatchingParameter", _knot.MatchingParameter.Definition)
                        .Set("MatchingValue", _knot.MatchingValue)
                        .Set("Calculation", calcString)
                        .Set("Results", aggGroupResults)
                        .Set("Version", version.ORID)
                    .Run();


                // Links the stored knot to its source BI knot. The vertex constructor follows this
                // edge to reload _knot.
                _owner.Database.Create.Edge("BasedOnBIKnot")
                   .From(this.ORID)
                   .To(_knot.ORID).Run();

               if(ingredient != null)
               {
                   _owner.Database.Create.Edge("AssociatedIngredient")
                       .From(_vertex.ORID)
                       .To(ingredient.ORID).Run();
               }
            }
        }

        [Autodesk.DesignScript.Runtime.IsVisibleInDynamoLibrary(false)]
        public void Update()
        {
            if (_owner != null)
            {
                string aggGroupResults = "empty";
                if (_ObjectGroups != null && _ObjectGroups.Count > 0) aggGroupResults = Newtonsoft.Json.JsonConvert.SerializeObject(_ObjectGroups);

     
                _owner.Database.Update(_vertex.ORID)
                    .Set("MatchingParameter", _knot.MatchingParameter.Definition)
                    .Set("MatchingValue", _knot.MatchingValue)
                    .Set("Results", aggGroupResults)
                .Run();


            }
        }
    }
}
