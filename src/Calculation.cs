/*
 * Models a formula calculation and its storage in an OrientDB graph for use from Dynamo. A
 * calculation either reads its fields from a "Calculations" vertex or, when not stored, from an
 * in-memory JSONCalculationDef. Initialize turns the formula and constants into one mxparser
 * Function. Parameters map formula argument names to parameter identifiers. Calculate fills those
 * arguments from a ProcessedObject and evaluates. ByJSON creates or updates the vertex, keeps its
 * "UsesParameter" edges to "Parameters" vertices in line with the definition, and reports problems
 * as a list of messages.
 */
using Autodesk.DesignScript.Runtime;
using Orient.Client;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using org.mariuszgromada.math.mxparser;

namespace BIMBook
{
    public class Calculation : baseItem
    {
        /// <summary>
        /// Maps each formula argument name to the identifier of the parameter that feeds it. It
        /// stays null until AddParameter first runs, and Calculate relies on that to load a stored
        /// calculation's parameters on first use.
        /// </summary>
        private Dictionary<string, string> _parameterArgumentDictionary = null;
        /// <summary>
        /// Built once by Initialize and reused: Calculate overwrites its argument values for each
        /// object instead of rebuilding it.
        /// </summary>
        private Function _calculation = null;
        /// <summary>
        /// When true, the four string properties read _vertex; when false, they read _definition,
        /// which is then the only source of the formula.
        /// </summary>
        private bool _definedByDatabase = false;
        private JSONCalculationDef _definition = null;

        #region Properties
        //Do not do calculations here as they are step dependent!!!
        public string Formula
        {
            get
            {
                if (_definedByDatabase)
                    return (_vertex["Formula"].ToString());
                else return _definition.Formula;
            }
        }

        public string Constants
        {
            get
            {
                if (_definedByDatabase) return (_vertex["Constants"].ToString());
                else return _definition.ConstantsAsJSON;
            }
        }

        public string Parameters
        {
            get
            {
                if (_definedByDatabase) return (_vertex["Parameters"].ToString());
                else return _definition.Parameters;
            }
        }
        public string Units
        {
            get
            {
                if (_definedByDatabase) return (_vertex["Units"].ToString());
                else return _definition.Units;
            }
        }
        
        #endregion

        /// <summary>
        /// Reads Formula and Constants through the properties, so it must run only after the
        /// constructor has set _vertex or _definition. The first character of the formula becomes
        /// the declared argument: for "x*y" it is "x", starting at 0. An empty formula throws at
        /// Formula[0].
        /// </summary>
        private void Initialize() 
        {
            //0 is a placeholder, should be superceded in calculation
            Argument declaredArgument = new Argument(Formula[0].ToString(), 0);
            _calculation = new Function("Herinnering", Formula, declaredArgument);
            if (_definedByDatabase)
            {
                // An empty JSON array skips deserialization and defines no constants.
                if (Constants != "[]")
                {
                    // Wrapping the stored array as {"Constants":[...]} lets it deserialize into
                    // JSONConstantsListDef, whose list carries that JSON name.
                    string temp = "{\"Constants\":" + Constants + "}";
                    JSONConstantsListDef consts = JsonConvert.DeserializeObject<JSONConstantsListDef>(temp);
                    if (consts.Count>0)
                    {
                        for (int i = 0; i < consts.Count; i++)
                        {
                            // A constant named like the declared argument sets that argument's
                            // value instead of defining a second argument with the same name.
                            if (consts.ParamInFormula(i) == declaredArgument.getArgumentName()) declaredArgument.setArgumentValue(consts.Value(i));
                            else _calculation.defineArgument(consts.ParamInFormula(i), consts.Value(i));
                        }
                    }
                }
            }
            else
            {
                // The in-memory path registers parameters at once from the definition. A stored
                // calculation defers this to Calculate, where parameters come from the definition
                // built from the stored calculation.
                foreach (JSONConstantDef constant in _definition.Constants)
                {
                    if (constant.ParamInFormula == declaredArgument.getArgumentName()) declaredArgument.setArgumentValue(constant.Value);
                    else _calculation.defineArgument(constant.ParamInFormula, constant.Value);
                }
                foreach(JSONCalculationParameterDef param in _definition.CalculationParameters)
                {
                    AddParameter(param.ParamInFormula, param.AssociatedParam);
                }
            }
        }

        #region Constructors
        /// <summary>
        /// With an owner and CreateInDb, this writes a new vertex and the calculation then reads
        /// from it. Otherwise the definition is kept in memory and the database is not touched.
        /// </summary>
        [IsVisibleInDynamoLibraryAttribute(false)]
        internal Calculation(Book Book, JSONCalculationDef Definition, bool CreateInDb) : base(Book)
        {
            _vertex = null;
            if (Owner != null&CreateInDb)
            {
                _definedByDatabase = true;
                // The vertex returned by Run becomes _vertex, so Initialize reads back exactly
                // what was stored.
                _vertex = Owner.Database.Create.Vertex("Calculations")
                    .Set("Name", Definition.Name)
                    .Set("Description", Definition.Description)
                    .Set("Formula", Definition.Formula)
                    .Set("Parameters", Definition.Parameters)
                    .Set("Constants", Definition.ConstantsAsJSON)
                    .Set("Units", Definition.Units)
                    .Run();
            }
            else
            {
                _definedByDatabase = false;
                _definition = Definition;
            }
            Initialize();           
        }
        /// <summary>
        /// Wraps an existing vertex. Parameters are not mapped here but on the first Calculate.
        /// </summary>
        internal Calculation(Book Book, ODocument Vertex) : base(Book)
        {
            _vertex = Vertex;
            _definedByDatabase = true;
            Initialize();
        }
        #endregion
        /// <summary>
        /// Dictionary.Add throws ArgumentException if a formula name is added twice. An argument
        /// already on the function, such as the declared one or a constant, is reused rather than
        /// redefined at 0.
        /// </summary>
        private void AddParameter(string ParameterInFormula, string Identifier)
        {
            if (_parameterArgumentDictionary == null) _parameterArgumentDictionary = new Dictionary<string, string>();
            _parameterArgumentDictionary.Add(ParameterInFormula,Identifier);

            if (_calculation.getArgument(ParameterInFormula) == null)
            {
                _calculation.defineArgument(ParameterInFormula, 0);
            }
        }

        /// <summary>
        /// Returns null on success or the exception message.
        /// </summary>
        internal string Update(JSONCalculationDef Definition)
        {
            // Writes only the vertex fields through ORID, so it needs a stored calculation. It
            // neither rebuilds _calculation nor changes edges; ByJSON does the edge work. Any
            // database exception comes back as its message.
            try
            {
                Owner.Database.Update(ORID)
                    .Set("Name", Definition.Name)
                    .Set("Description",Definition.Description)
                    .Set("Formula", Definition.Formula)
                    .Set("Constants", Definition.ConstantsAsJSON)
                    .Set("Parameters", Definition.Parameters)
                    .Set("Units", Definition.Units)
                    .Run();
            }
            catch (Exception e)
            {
                return e.Message;
            }

            return null;
        }

        #region Static Methods
        /// <summary>
        /// The def.ORID lookup chooses between creating a new vertex with its edges and updating an
        /// existing one. The "Error" entry is a list of strings, except when JSON is null, where it
        /// is a single string.
        /// </summary>
        [MultiReturn("Calculation", "Error")]
        public static Dictionary<string, Object> ByJSON(Book Book, string JSON)
        {
            if (JSON != null)
            {
                List<string> errMsgs = new List<string>();
                JSONCalculationDef def = JsonConvert.DeserializeObject<JSONCalculationDef>(JSON);
                // No record with this id, for example an id that was never stored, leads to the
                // create branch.
                List<ODocument> objList = Book.Database.Select().From("Calculations").Where("@rid").Equals(def.ORID).ToList();
                Calculation thisCalc = null;
                if (objList.Count == 0)
                {
                    try
                    {
                        // Storing first gives thisCalc an ORID that the edges below start from.
                        thisCalc = new Calculation(Book, def, true);
                        foreach (JSONCalculationParameterDef param in def.CalculationParameters)
                        {
                            // Parameters are matched by Name. The edge keeps the formula's name
                            // for the parameter, so the mapping can be read back from the graph.
                            List<ODocument> paramQuery = Book.Database.Select().From("Parameters").Where("Name").Equals(param.AssociatedParam).ToList();
                            // A missing or ambiguous name is reported and the loop goes on, so the
                            // calculation is still returned with its other edges.
                            if (paramQuery.Count == 0) errMsgs.Add(param.AssociatedParam + " is missing in database");
                            else if (paramQuery.Count == 1)
                            {
                                try
                                {
                                    Book.Database.Create.Edge("UsesParameter").From(thisCalc.ORID).To(paramQuery[0].ORID)
                                        .Set("ParamInFormula", param.ParamInFormula)
                                        .Run();
                                }
                                catch (Exception e)
                                {
                                    errMsgs.Add(e.Message);
                                }
                            }
                            else errMsgs.Add(String.Format("Parameter {0} not unique by name", param.AssociatedParam));

                        }
                        return new Dictionary<string, object>
                        {
                            {"Calculation", thisCalc },
                            {"Error", errMsgs }
                        };
                    }
                    catch (Exception e)
                    {
                        // An exception anywhere in the create branch returns no calculation, with
                        // the messages gathered so far plus this one.
                        errMsgs.Add(e.Message);
                        return new Dictionary<string, object> {
                            { "Calculation", null },
                            { "Error", errMsgs } };
                    }
                }
                else
                {
                    thisCalc = new Calculation(Book, objList[0]);
                    string updateError = thisCalc.Update(def);
                    if (updateError != null) errMsgs.Add(updateError);
                    // EXPAND(in) yields the linked "Parameters" vertices themselves, not the
                    // edges, which is why their Name is read below.
                    List<ODocument> outboundList = Book.Database.Select("EXPAND(in)").From("UsesParameter").Where("out").Equals(thisCalc.ORID).ToList();

                    //First - Loop all Outbound to see if they exist in Calc definition, if not delete edge!
                    foreach (ODocument assocParam in outboundList)
                    {
                        // Linear search of the definition for this vertex's name. For example, a
                        // vertex named "Width" survives only if some entry has AssociatedParam
                        // "Width".
                        bool found = false;
                        int i = 0;
                        while ((i < def.CalculationParameters.Count) && !found)
                        {
                            if (def.CalculationParameters[i].AssociatedParam == assocParam["Name"].ToString()) found = true;
                            i += 1;
                        }
                        // Removes the link to a parameter the definition no longer lists.
                        if (!found) Book.Database.Delete.Edge().From(thisCalc.ORID).To(assocParam.ORID).Run();
                    }
                    
                    //Second - all in Calc definition should exist, else add edge!
                    List<string> outList = outboundList.Select(n => n["Name"].ToString()).ToList(); 
                    foreach (JSONCalculationParameterDef param in def.CalculationParameters)
                    {
                        // Names that already have an edge are skipped, so their edges are left as
                        // they are; only newly listed names get an edge.
                        if (!outList.Contains(param.AssociatedParam))
                        {
                            List<ODocument> paramQuery = Book.Database.Select().From("Parameters").Where("Name").Equals(param.AssociatedParam).ToList();
                            if (paramQuery.Count == 0) errMsgs.Add(param.AssociatedParam + " is missing in database");
                            else if (paramQuery.Count == 1)
                            {
                                try
                                {
                                    Book.Database.Create.Edge("UsesParameter").From(thisCalc.ORID).To(paramQuery[0].ORID)
                                        .Set("ParamInFormula", param.ParamInFormula)
                                        .Run();
                                }
                                catch (Exception e)
                                {
                                    errMsgs.Add(e.Message);
                                }
                            }
                            else errMsgs.Add(String.Format("Parameter {0} not unique by name", param.AssociatedParam));
                        }
                    }
                    // Rebuilt from the updated record and edges.
                    thisCalc = new Calculation(Book, Book.Database.Select().From("Calculations").Where("@rid").Equals(thisCalc.ORID).ToList()[0]);

                    // The returned calculation is the one reloaded after the update, not the
                    // instance used for the edge work.
                    return new Dictionary<string, object>
                    {
                        {"Calculation", thisCalc },
                        {"Error", errMsgs }
                    };
                }                
            }
            else
            {
                // Here "Error" holds a plain string rather than a list, so consumers of that
                // output can get either type.
                return new Dictionary<string, object>
                {
                    {"Calculation", null },
                    {"Error", "JSON is null" }
                };
            }
        }

        #endregion

        #region internal methods

        /// <summary>
        /// Returns the result as text, or null when no value is available. A one-character formula
        /// passes the parameter value through unparsed. Any longer formula parses every mapped
        /// value as a double and evaluates; a NaN result is returned as 0.
        /// </summary>
        [IsVisibleInDynamoLibraryAttribute(false)]
        internal string Calculate(ProcessedObject Object)
        {
            // A stored calculation maps its parameters from its UsesParameter edges, on first use.
            if (_parameterArgumentDictionary == null && _definedByDatabase)
            {
                // A null parameter list counts as empty. If nothing is added, the dictionary stays
                // null and the load is tried again on the next call.
                foreach (JSONCalculationParameterDef param in new JSONCalculationDef(this).CalculationParameters ?? new List<JSONCalculationParameterDef>())
                {
                    AddParameter(param.ParamInFormula, param.AssociatedParam);
                }
            }

            // A formula such as "A" is only the declared argument, so the first key in the
            // dictionary gives the parameter whose raw value is returned.
            if (this.Formula.Length == 1) //just expose the value of this parameter
            {
                string parameterInFormula = _parameterArgumentDictionary.Keys.ToList()[0];
                if (Object.ParameterValue(_parameterArgumentDictionary[parameterInFormula]) != null)
                    return Object.ParameterValue(_parameterArgumentDictionary[parameterInFormula]).Value;
                else return null;
            }
            else
            {
                foreach (KeyValuePair<string, string> kvp in _parameterArgumentDictionary)
                {
                    // A mapped name with no argument on the function is skipped, and its parameter
                    // is never read.
                    Argument ar = _calculation.getArgument(kvp.Key);

                    if (ar != null)
                    {
                        string parameterIdentifier = kvp.Value;
                        // Double.Parse uses the current culture, so "2.5" may fail where the
                        // decimal separator is a comma. A null value also throws, and the catch
                        // turns that into a null result.
                        string parameterValue = Object.ParameterValue(parameterIdentifier)?.Value;
                        try
                        {
                            // A missing or unparsable value gives no result for this object.
                            ar.setArgumentValue(Double.Parse(parameterValue));
                        }
                        catch (Exception)
                        {
                            return null;
                        }
                    }
                }
                // Uses the values just set, e.g. a=2 and b=3 in "a*b" give 6, returned as "6" in
                // the current culture's number format.
                double result = _calculation.calculate();
                if (Double.IsNaN(result))
                {
                    result = 0.0;
                }
                return result.ToString();
            }
        }
        #endregion
    }

    #region JSON classes
    /// <summary>
    /// Holds a list under the JSON name "CalculationParameter"; the constructor starts it empty,
    /// never null.
    /// </summary>
    internal class JSONCalculationParameterListDef
    {
        [JsonPropertyAttribute("CalculationParameter")]
        internal List<JSONCalculationParameterDef> CalculationParameters
        {
            get; set;
        }
        internal JSONCalculationParameterListDef()
        {
            CalculationParameters = new List<JSONCalculationParameterDef>();
        }
    }
    /// <summary>
    /// Target of the wrapped constants text in Initialize. The index accessors do no range checks,
    /// so Initialize keeps i below Count.
    /// </summary>
    internal class JSONConstantsListDef 
    {
        [JsonPropertyAttribute("Constants")]
        internal List<JSONConstantDef> Constants
        { get; set; }
        internal JSONConstantsListDef()
        {
            Constants = new List<JSONConstantDef>();
        }
        internal int Count { get
            {
                return Constants.Count;
            } }
        internal string ParamInFormula (int i) {
            return Constants[i].ParamInFormula;
        }
        /// <summary>
        /// Values are float, so 0.1 is stored as 0.1f and reaches mxparser as 0.100000001490116
        /// once widened to double.
        /// </summary>
        internal float Value(int i) {
            return Constants[i].Value;
        }
    }

    /// <summary>
    /// Pairs a formula argument name with the name of the parameter that supplies it.
    /// </summary>
    internal class JSONCalculationParameterDef
    {
        [JsonPropertyAttribute("ParamInFormula")]
        internal string ParamInFormula;
        [JsonPropertyAttribute("AssociatedParam")]
        internal string AssociatedParam;

       public JSONCalculationParameterDef() { }

        /// <summary>
        /// Builds the pair from a Parameters vertex and its UsesParameter edge. Without an edge,
        /// ParamInFormula becomes the literal text "null".
        /// </summary>
        public JSONCalculationParameterDef(ODocument Parameter, ODocument Edge)
        {
            if(Edge == null) ParamInFormula = "null";
            else ParamInFormula = Edge["ParamInFormula"].ToString();
            AssociatedParam = Parameter["Name"].ToString();
        }
    }

    internal class JSONConstantDef
    {
        [JsonPropertyAttribute("ParamInFormula")]
        internal string ParamInFormula;
        [JsonPropertyAttribute("Value")]
        internal float Value;
        public JSONConstantDef() { }
    }

    #endregion
}
