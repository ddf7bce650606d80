/*
 * Holds the pieces used to aggregate quantities. AggregateFunction reads its name, description and
 * group formula either from a database vertex or from a JSON definition. A flag records which
 * source was given, and every property reads from that source. AggregatedGroup collects the
 * processed objects that share one aggregate value, together with a value, a count and units. Its
 * Calculate method fills the value by running a Calculation over the objects under the function's
 * formula, and its Add method merges another group's objects and value into it.
 * JSONAggregateFunctionDef is the serialized form that ToJson writes and that the string
 * constructor reads back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Orient.Client;


namespace BIMBook
{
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
        /// <summary>
        /// Each constructor sets only one of _vertex and _definition, and _definedByVertex records
        /// which one every property must read.
        /// </summary>
        private ODocument _vertex;
        private bool _definedByVertex;
        private JSONAggregateFunctionDef _definition;

        internal string ORID
        {
            get
            {
                // A vertex-backed function reports the record id of its vertex, and a JSON-backed
                // one reports the ORID string stored in its JSON.
                if (_definedByVertex) return _vertex.ORID.RID;
                else return _definition.ORID;
            }
        }
        internal string GroupFormula
        {
            get
            {
                // The returned text is compared literally against "sum()", "count()", "avg()",
                // "countunityvalue()" and "firstOf()", so any other text takes the default
                // branches that compute no value.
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
        /// This is the path ProcessedIngredient takes when it rebuilds a function from the JSON
        /// stored on its vertex.
        /// </summary>
        internal AggregateFunction(Book Book, string JsonDefinition)
        {
            _definition = Newtonsoft.Json.JsonConvert.DeserializeObject<JSONAggregateFunctionDef>(JsonDefinition);
            _definedByVertex = false;
        }
        internal string ToJson()
        {
            // A vertex-backed function copies its current four values into a new definition on
            // each call. Passing the result to the string constructor therefore gives a function
            // with the same ORID, name, description and formula.
            if (_definedByVertex) _definition = new JSONAggregateFunctionDef(this);
            return Newtonsoft.Json.JsonConvert.SerializeObject(_definition);
        }
    }
    /// <summary>
    /// Only the four private fields carry JsonProperty names (AggregateValue, Value, Count, Unit),
    /// so the serialized form holds those and no objects. The public and internal properties are
    /// all ignored.
    /// </summary>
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
        /// Every field keeps its default here, _objects included, so Objects is null on a group
        /// built this way.
        /// </summary>
        internal AggregatedGroup()
        {

        }
        /// <summary>
        /// The value starts as "0" and not null, so a sum() in Calculate adds onto zero. For
        /// example, a first result of "3" gives 0 + 3 = "3".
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
        /// A new list is made so that adding objects to the copy leaves the source's list
        /// unchanged. The ProcessedObject entries themselves are shared between the two groups.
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
        /// The units are always taken from the added group, and its objects are appended before the
        /// value is merged.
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
                    // A null value takes the added value as it is, otherwise the two are parsed
                    // and summed: "3" merged with "1.5" gives "4.5".
                    case "sum()":
                        if (_value == null) _value = toAdd.Value;
                        else _value = (double.Parse(_value) + double.Parse(toAdd.Value)).ToString();
                        break;
                    // Here the value is just the running count as text: a count of 2 merged with 3
                    // gives "5".
                    case "count()":
                        _count = _count + toAdd.Count;
                        _value = _count.ToString();
                        break;
                    // This is a weighted mean: value 2 with count 2, merged with value 5 with
                    // count 1, gives (2·2 + 5·1) / 3 = "3".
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
                    // The first non-null value stays, and later groups add only their objects and
                    // units.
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
        /// <summary>
        /// With no function, an empty formula or firstOf(), only the first object is calculated, so
        /// _objects must then hold at least one object. Otherwise every object is calculated, and
        /// null results are skipped.
        /// </summary>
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
                // The units are set from the Calculation only on this branch; the first-object
                // branches leave _units as it was.
                _units = Calculation.Units;
                foreach (ProcessedObject processedObject in _objects)
                {
                    string result = Calculation.Calculate(processedObject);
                    if (result != null)
                    {
                        switch (AggregateFunction.GroupFormula)
                        {
                            case "sum()":
                                if (_value == null) _value = result;
                                else _value = (double.Parse(_value) + double.Parse(result)).ToString();
                                break;
                            case "count()":
                                // Each result is parsed as an integer and added to the count, so
                                // the results must be whole numbers: "3" adds 3.
                                _count += int.Parse(result);
                                _value = _count.ToString();
                                break;
                            // This is a running mean over the objects: first result 3 gives value
                            // 3 with count 1, and a next result of 1.5 gives (3·1 + 1.5) / 2 =
                            // "2.25".
                            case "avg()":
                                if (_value == null)
                                {
                                    _value = result;
                                    _count = 1;
                                }
                                else
                                {
                                    double x = double.Parse(_value) * _count;
                                    _count = _count + 1;
                                    x = (x + double.Parse(result)) / Count;
                                    _value = x.ToString();
                                }
                                break;
                            // Each non-null result adds one to the count, and the value keeps only
                            // the latest result: three objects whose last result is 9 give "3 x
                            // 9".
                            case "countunityvalue()":
                                _count = _count + 1;
                                _value = _count.ToString() + " x " + result;
                                break;
                            default:

                                break;
                        }
                    }


                }
            }
            
        }
    }
    /// <summary>
    /// The JsonProperty names set the JSON keys. The empty constructor serves deserialization, and
    /// the other copies a live function's values for ToJson.
    /// </summary>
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
}
