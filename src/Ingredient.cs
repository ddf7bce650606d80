/*
 * Manages recipe ingredients stored as "Ingredients" vertices. Each links to at most one aggregate
 * function through "AggregateUsing" and one aggregate definition through "UnitedBy".
 * JSONIngredientDef carries the JSON input, and ByJSON uses it to create a vertex or update an
 * existing one, replacing both links. ByBook walks a book's BIKnots and groups their ingredients
 * by Revit parameter name and matching value. FindCalculation walks from a knot to its ICKnots and
 * returns the calculation of the first one whose trigger fits.
 */
using Autodesk.DesignScript.Runtime;
using Newtonsoft.Json;
using Orient.Client;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BIMBook
{
    #region JSONClasses
    /// <summary>
    /// The JSON names "Prefix" and "Index" map to RecipeCodePrefix and RecipeCodeIndex. The
    /// attributes let Json.NET fill these non-public fields.
    /// </summary>
    internal class JSONIngredientDef
    {
        [JsonPropertyAttribute("ORID")]
        internal string ORID;

        [JsonPropertyAttribute("Name")]
        internal string Name;

        [JsonPropertyAttribute("Description")]
        internal string Description;

        [JsonPropertyAttribute("Prefix")]
        internal string RecipeCodePrefix;

        [JsonPropertyAttribute("RecipeCode")]
        internal string RecipeCode;

        [JsonPropertyAttribute("Index")]
        internal string RecipeCodeIndex;

        [JsonPropertyAttribute("Remarks")]
        internal string Remarks;
       
        [JsonPropertyAttribute("AggregateFunction")]
        internal string AggregateFunction;

        [JsonPropertyAttribute("AggregateDefinition")]
        internal string AggregateDefinition;

        [JsonPropertyAttribute("IsAction")]
        internal bool IsAction;

        [JsonPropertyAttribute("Delete")]
        internal bool Delete;

        internal JSONIngredientDef()
        {
        }

        /// <summary>
        /// Leaves AggregateFunction, AggregateDefinition and Delete at their defaults.
        /// </summary>
        internal JSONIngredientDef(string ORID, string Name, string Description, string RecipeCodePrefix, string RecipeCode, string RecipeCodeIndex, string Remarks, bool IsAction)
        {
            this.ORID = ORID;
            this.Name = Name;
            this.Description = Description;
            this.RecipeCode = RecipeCode;
            this.RecipeCodePrefix = RecipeCodePrefix;
            this.Remarks = Remarks;
            this.RecipeCodeIndex = RecipeCodeIndex;
            this.IsAction = IsAction;
        }
    }
    #endregion
    public class Ingredient : baseItem
    {
        /// <summary>
        /// Set only by the full, not lightweight, constructor; otherwise null.
        /// </summary>
        private AggregateFunction _aggregateFunction = null;
        private AggregateDefinition _aggregateDefinition = null;

        #region Properties
        public string Prefix
        {
            get => _vertex["RecipeCodePrefix"].ToString();
        }
        public string RecipeCode
        {
            get => _vertex["RecipeCode"].ToString();
        }
        public string Index
        {
            get => _vertex["RecipeCodeIndex"].ToString();
        }

        /// <summary>
        /// Prefix "A", RecipeCode "12" and Index "3" give "A.12.3"; IndexedRecipeCode gives "12.3".
        /// </summary>
        public string FullCode
        {
            get => Prefix + "." + RecipeCode + "." + Index;
        }

        public string IndexedRecipeCode
        {
            get => RecipeCode + "." + Index;
        }

        public AggregateFunction AggregateFunction
        {
            get => _aggregateFunction;
        }

        public AggregateDefinition AggregateDefinition
        {
            get => _aggregateDefinition;
        }

        public string Remarks
        {
            get
            {
                // A null field reads as an empty string, unlike the code properties above.
                if (_vertex["Remarks"] == null) return ""; else return _vertex["Remarks"].ToString();
            }
        }

        #endregion
        #region Constructors

        /// <summary>
        /// The vertex is created before the edges because both edge methods link from this
        /// ingredient's ORID.
        /// </summary>
        internal Ingredient(Book Book, JSONIngredientDef Definition) : base(Book)
        {
            _vertex = null;
            if (Owner != null)
            {
                _vertex = Owner.Database.Create.Vertex("Ingredients")
                    .Set("Name", Definition.Name)
                    .Set("Description", Definition.Description)
                    .Set("RecipeCode", Definition.RecipeCode)
                    .Set("RecipeCodePrefix", Definition.RecipeCodePrefix)
                    .Set("RecipeCodeIndex", Definition.RecipeCodeIndex)
                    .Set("Remarks", Definition.Remarks)
                    .Set("IsAction", Definition.IsAction)
                    .Run();
                CreateAggregateFunctionEdge(Book, Definition);
                CreateAggregateDefinitionEdge(Book, Definition);
            }
        }

        /// <summary>
        /// With LightWeightCreation the traversal is skipped and both aggregate properties stay
        /// null. Otherwise every record reached over the two edge classes is sorted by class name.
        /// Records of any other class are ignored, and if several of one class are reached, the
        /// last one is kept.
        /// </summary>
        internal Ingredient(Book Book, ODocument Vertex, bool LightWeightCreation) : base(Book, Vertex)
        {
            if (!LightWeightCreation)
            {
                string queryString = new OTraverse(this.ORID).
                                        Out("AggregateUsing", "UnitedBy").
                                        ToString();

                List<ODocument> queryList = Book.Database.Query(queryString);

                foreach (ODocument connection in queryList)
                {

                    switch (connection.OClassName)
                    {
                        case "AggregateDefinitions":
                            _aggregateDefinition = new AggregateDefinition(Book, connection);
                            break;
                        case "AggregateFunctions":
                            _aggregateFunction = new AggregateFunction(Book, connection);
                            break;
                    }
                }
            }
        }

        #endregion
        #region Static Methods
        [MultiReturn("Ingredient", "Errors")]
        public static Dictionary<string, Object> ByJSON(Book Book, string JSON)
        {
            List<string> errMsgs = new List<string>();
            List<ODocument> objList = null;
            Ingredient ing = null;
            if (Book == null) errMsgs.Add("Book is null");
            else
                if (JSON == null) errMsgs.Add("JSON empty");
            else
            {
                JSONIngredientDef def = JsonConvert.DeserializeObject<JSONIngredientDef>(JSON);
                bool create = false;
                // The case-insensitive "NEW" always creates. An id not found in the database also
                // creates, but records a message first.
                if (def.ORID.ToUpper().Equals("NEW"))
                {
                    create = true;
                }
                else
                {
                    objList = Book.Database.Select().From("Ingredients").Where("@rid").Equals(def.ORID).ToList();
                    if (objList.Count == 0)
                    {
                        errMsgs.Add(String.Format("Missing ingredient in database. {0} should be available!, recreated", def.ORID));
                        create = true;
                    }
                }
                if (create)
                {
                    try
                    {
                        ing = new Ingredient(Book, def);
                    }
                    catch (Exception e)
                    {
                        ing = null;
                        errMsgs.Add(e.Message);
                    }
                }
                else
                {
                    // A full, not lightweight, load, so the wrapper carries its aggregate links.
                    // An exception from Update is recorded, and the wrapper is still returned.
                    ing = new Ingredient(Book, objList[0], false);
                    try
                    {
                        ing.Update(def);
                    }
                    catch (Exception e)
                    {
                        errMsgs.Add(e.Message);
                    }
                }

            }

            return new Dictionary<string, object>
            {
                {"Ingredient", ing },
                {"Errors", errMsgs }
            };
        }
        /// <summary>
        /// The outer key is the NameInRevit of the knot's matching parameter, or of the book's
        /// default recipe parameter when the knot has none. The inner key is the knot's
        /// MatchingValue. For example, two knots with parameter "Type" and value "W1" give
        /// {"Type":{"W1":[ing1, ing2]}}. Knots with neither parameter are left out.
        /// </summary>
        public static Dictionary<string,Dictionary<string,List<Ingredient>>> ByBook(Book Book, DesignPhase DesignPhase = null, Discipline Discipline = null)
        {
            if (Book == null) { throw new InvalidOperationException("Book is null"); }

            Dictionary<string, Dictionary<string, List<Ingredient>>> output = new Dictionary<string, Dictionary<string, List<Ingredient>>>();
            string queryString = new OTraverse(Book.ORID).
                                        Out("Needs").
                                        WhereClass("BIKnots").
                                        ToString();

            List<ODocument> queryList = Book.Database.Query(queryString);

            foreach (ODocument bIKnotODoc in queryList)
            {
                // The lightweight load keeps the traversal cheap, since only the matching fields
                // and the ingredient are read.
                BIKnot knot = new BIKnot(Book,bIKnotODoc, true); //create here is lightweight, might be customized 
                RevitParameter par = null;
                if (knot.MatchingParameter == null) par = Book.DefaultRecipeParameter;
                else par = knot.MatchingParameter;
                if (par != null)
                {
                    if (output.ContainsKey(par.NameInRevit))
                    {
                        if (output[par.NameInRevit].ContainsKey(knot.MatchingValue))
                        {
                            output[par.NameInRevit][knot.MatchingValue].Add(knot.Ingredient);
                        }
                        else
                        {
                            output[par.NameInRevit].Add(knot.MatchingValue, new List<Ingredient>() { knot.Ingredient });
                        }
                    }
                    else
                    {
                        Dictionary<string, List<Ingredient>> newDic = new Dictionary<string, List<Ingredient>>();
                        newDic.Add(knot.MatchingValue, new List<Ingredient>() { knot.Ingredient });
                        output.Add(par.NameInRevit, newDic);
                    }

                }
            }
            return output;
        }

        /// <summary>
        /// Traverses from the knot over "NeedsWhat" and "DefinedBy" to "ICKnots" and checks them in
        /// query order. It returns the calculation of the first whose trigger fits, or null if none
        /// fits or none is found.
        /// </summary>
        internal Calculation FindCalculation(Book Book, BIKnot Knot)
        {
            string queryString = new OTraverse(Knot.ORID).
                                        Out("NeedsWhat","DefinedBy").
                                        WhereClass("ICKnots").
                                        ToString();

            List<ODocument> queryList = Book.Database.Query(queryString);

            if (queryList == null || queryList.Count == 0) return null;
            else
            {
                foreach (ODocument icKnotODoc in queryList)
                {
                    ICKnot ICK = new ICKnot(Book, icKnotODoc,Knot.Ingredient); //create here is lightweight, might be customized 
                    if (ICK.FitsTrigger(Knot))
                    {
                        return ICK.Calculation;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Edges are re-added on every update; each replaces the ingredient's earlier edge of its
        /// class, and a failure to create one is thrown to the caller.
        /// </summary>
        internal void Update (JSONIngredientDef Definition)
        {
            Owner.Database.Update(this.ORID)
                .Set("Name", Definition.Name)
                .Set("Description", Definition.Description)
                .Set("RecipeCode", Definition.RecipeCode)
                .Set("Remarks", Definition.Remarks)
                .Set("RecipeCodeIndex", Definition.RecipeCodeIndex)
                .Set("RecipeCodePrefix", Definition.RecipeCodePrefix)
                .Set("IsAction", Definition.IsAction)
                .Run();
            // Both edge methods run against Owner, after the field update has succeeded.
            CreateAggregateFunctionEdge(Owner, Definition);
            CreateAggregateDefinitionEdge(Owner, Definition);
        }

        internal void CreateAggregateFunctionEdge(Book Book, JSONIngredientDef Definition)
        {
            // "-" clears the edge. Only the first vertex matching the name is linked, and it
            // replaces the earlier link; an unknown name does nothing.
            if (Definition.AggregateFunction != "-")
            { 
                List<ODocument> objList = Book.Database.Select().From("AggregateFunctions").Where("Name").Equals(Definition.AggregateFunction).ToList();

                if (objList.Count > 0)
                {
                    // Deleting every "AggregateUsing" edge from this ingredient first leaves
                    // exactly one after the create.
                    Book.Database.Delete.Edge("AggregateUsing").From(this.ORID).Run();
                    Book.Database.Create.Edge("AggregateUsing").From(_vertex.ORID).To(objList[0].ORID).Run();
                }
            }
            else
            {
                Book.Database.Delete.Edge("AggregateUsing").From(this.ORID).Run();
            }
        }
        internal void CreateAggregateDefinitionEdge(Book Book, JSONIngredientDef Definition)
        {
            // "-" clears the edge, as for the aggregate function.
            if (Definition.AggregateDefinition != "-")
            {
                List<ODocument> objList = Book.Database.Select().From("AggregateDefinitions").Where("Name").Equals(Definition.AggregateDefinition).ToList();

                if (objList.Count > 0)
                {
                    // Clears earlier "UnitedBy" edges so the new one is the only one from this
                    // ingredient.
                    Book.Database.Delete.Edge("UnitedBy").From(this.ORID).Run();
                    Book.Database.Create.Edge("UnitedBy").From(_vertex.ORID).To(objList[0].ORID).Run();
                }
            }
            else
            {
                Book.Database.Delete.Edge("UnitedBy").From(this.ORID).Run();
            }
        }
        #endregion
    }
}
