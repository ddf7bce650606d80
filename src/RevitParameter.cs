using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.DesignScript.Runtime;
using Newtonsoft.Json;
using Orient.Client;

namespace BIMBook
{
    /// <summary>
    /// JSON shape for a recipe; each property maps to the key of the same name.
    /// </summary>
    class JSONRecipeDef
    {
        [JsonProperty("ORID")]
        internal string ORID = null;

        [JsonProperty("Name")]
        internal string Name = null;

        [JsonProperty("Description")]
        internal string Description = null;

        [JsonProperty("RecipeCode")]
        internal string RecipeCode = null;

        [JsonProperty("Remarks")]
        internal string Remarks = null;
    }

    /// <summary>
    /// Cost parameter defintion
    /// </summary>
    public class RevitParameter
    {
        Book _owner;
        ODocument _parameterDoc;
        ODocument _revitParameterDoc;

        /// <summary>
        /// ORID of Parameter
        /// </summary>
        public ORID ParamORID { get { return _parameterDoc.ORID; } }

        /// <summary>
        /// ORID of Registered Revit Parameter
        /// </summary>
        public ORID RevitParamORID { get { return _revitParameterDoc.ORID; } }

        /// <summary>
        /// Shared Prameter Guid
        /// </summary>
        public string SharedGuid { get { return _revitParameterDoc["SharedGuid"].ToString(); } }

        /// <summary>
        /// Cost Parameter Name
        /// </summary>
        public string NameInDb { get { return _parameterDoc["Name"].ToString(); } }

        /// <summary>
        /// Revit Shared Parameter Name
        /// </summary>
        public string NameInRevit { get { return _revitParameterDoc["Name"].ToString(); } }

        /// <summary>
        /// Cost Parameter Description
        /// </summary>
        public string Description
        {
            get
            {
                return _parameterDoc["Description"].ToString();
            }
        }
        /// <summary>
        /// Cost Parameter Units
        /// </summary>
        public string Units
        {
            get
            {
                if (_parameterDoc.HasField("Units")) return _parameterDoc["Units"].ToString();
                else return  "";
            }
        }
        /// <summary>
        /// JSON Formated Definition of Revit Parameter
        /// </summary>
        public string Definition { get { return "{\"Type\": \"RVT\", \"Definition\":{ \"ORID\": " + JsonConvert.ToString(RevitParamORID.RID) + ",\"ShareGuid\": " + JsonConvert.ToString(SharedGuid) + ", \"Name\": " + JsonConvert.ToString(NameInRevit) + ", \"Description\": " + JsonConvert.ToString(Description) + "}}"; } }

        /// <summary>
        /// Pairs a cost Parameters vertex with its RevitParameters vertex.
        /// </summary>
        RevitParameter(Book Book, ODocument ParameterDoc, ODocument CADParameterDoc)
        {
            _owner = Book;
            _parameterDoc = ParameterDoc;
            _revitParameterDoc = CADParameterDoc;
        }


        /// <summary>
        /// Follows the UsesModelParameter edge from the parameter to its Revit vertex. Returns null
        /// when there is no edge; the parameter dictionaries then leave the parameter out.
        /// </summary>
        [IsVisibleInDynamoLibrary(false)]
        internal static RevitParameter ByParameterDoc(Book Book, ODocument ParameterDoc)
        {
            List<ODocument> docParam = Book.Database.Select("EXPAND(in)").From("UsesModelParameter").Where("out").Equals(ParameterDoc.ORID).ToList();
            if (docParam.Count > 0) return new RevitParameter(Book, ParameterDoc, docParam[0]);
            else return null;
        }

        /// <summary>
        /// Creates a CostParameter by JSON string. If ORID is new, creates a new parameter.
        /// </summary>
        /// <param name="Book">Book of Models</param>
        /// <param name="JSON">Parameter Definition in JSON</param>
        [MultiReturn(new[] { "Parameter", "Error" })]
        public static Dictionary<string, Object> ByJSONForRevit(Book Book, string JSON)
        {
            string Error = null;
            // Both checks report "Book is null", including the case where only Database is null.
            if (Book == null || Book.Database == null)
            {
                Error = "Book is null";
            }
            else if (JSON == null)
            {
                Error = "JSON is null";
            }
            else
            {
                var Definition = JsonConvert.DeserializeObject<JSONRevitParameterDef>(JSON);
                // Create new record
                if (Definition.PORID.ToUpper().Equals("NEW"))
                {
                    // A NEW definition flagged Delete does nothing and returns a null Parameter
                    // with no error.
                    if (!Definition.Delete) //No Revit Parameter or cost parameter yet exist - if delete, just return empty
                    {
                        // Find or create Revit Parameter Vertex
                        // Test if db revit parameter is same
                        List<ODocument> docRevitParam = Book.Database.Select()
                            .From("RevitParameters")
                            .Where("SharedGuid")
                            .Equals(Definition.Shared_Guid)
                            .ToList();
                        ODocument Rvt = null;
                        // Revit parameters are shared by SharedGuid. A new vertex is created only
                        // when no existing one has that guid.
                        if (docRevitParam.Count == 0)
                        {
                            try
                            {
                                Rvt = Book.Database.Create.Vertex("RevitParameters")
                                    .Set("Name", Definition.Name)
                                    .Set("SharedGuid", Definition.Shared_Guid)
                                    .Run();
                            }
                            catch (Exception ex)
                            {
                                // If this creation fails, Rvt stays null, and the edge creation
                                // below then throws and replaces this message.
                                Error = ex.Message;
                            }
                        }
                        else
                            Rvt = docRevitParam[0];
                        // Create param Vertex

                        ODocument Pr = null;
                        try
                        {
                            // A new cost parameter is always created, even when the Revit vertex
                            // was reused.
                            Pr = Book.Database.Create.Vertex("Parameters")
                                .Set("Name", Definition.ParamName)
                                .Set("Description", Definition.ParamDescription)
                                .Set("Units", Definition.Units)
                                .Run();
                            Book.Database.Create.Edge("UsesModelParameter")
                                    .From(Pr.ORID)
                                    .To(Rvt.ORID)
                                    .Run();
                            return new Dictionary<string, Object>{
                                { "Parameter", new RevitParameter(Book,Pr, Rvt) },
                                { "Error", null }};
                        }
                        catch (Exception ex)
                        {
                            Error = ex.Message;
                            return new Dictionary<string, Object>{
                                { "Parameter", null},
                                { "Error", Error }
                            };
                        }
                    }
                }
                else // Updating existing cost and revit parameter
                {
                    if(Definition.Delete)
                    {
                        // The two deletes run without a try block, so a failure escapes to the
                        // caller. The result is then a null Parameter with no error. The Revit
                        // vertex stays while other cost parameters still use it.
                        Book.Database.Delete.Vertex("Parameters")
                            .Where("@rid").Equals(new ORID(Definition.PORID))
                            .Run();

                        if (Book.Database.Select().From("UsesModelParameter").Where("in").Equals(new ORID(Definition.RORID)).ToList().Count == 0)
                            Book.Database.Delete.Vertex("RevitParameters")
                                .Where("@rid").Equals(new ORID(Definition.RORID))
                                .Run();
                    }
                    else
                    {
                        ODocument Rvt = null;
                        var RevitParameters = Book.Database.Select()
                            .From("RevitParameters")
                            .Where("@rid").Equals(new ORID(Definition.RORID))
                            .ToList();
                        if (RevitParameters.Count == 0)
                        {
                            Error = string.Format("Cannot find revit parameter {0} in database", Definition.RORID);
                        }
                        else
                        {
                            Rvt = RevitParameters[0];
                            // The Revit vertex is written only when its Name or SharedGuid differs
                            // from the definition.
                            if (!Rvt["Name"].ToString().Equals(Definition.Name) || !Rvt["SharedGuid"].ToString().Equals(Definition.Shared_Guid))
                            {
                                // Test if db revit parameter is same
                                try
                                {
                                    Book.Database.Update()
                                        .Class("RevitParameters")
                                        .Set("Name", Definition.Name)
                                        .Set("SharedGuid", Definition.Shared_Guid)
                                        .Where("@rid").Equals(new ORID(Definition.RORID))
                                        .Run();
                                }
                                catch (Exception ex)
                                {
                                    // A failed update clears Rvt, so no edge is checked and
                                    // Parameter comes back null.
                                    Rvt = null;
                                    Error = ex.Message;
                                }
                            }
                        }
                        ODocument Par = null;
                        var Parameters = Book.Database.Select()
                            .From("Parameters")
                            .Where("@rid").Equals(new ORID(Definition.PORID))
                            .ToList();
                        if (Parameters.Count == 0)
                        {
                            Error = string.Format("Cannot find parameter {0} in database", Definition.PORID);
                        }
                        else
                        {
                            Par = Parameters[0];
                            try
                            {
                                Book.Database.Update()
                                    .Class("Parameters")
                                    .Set("Name", Definition.ParamName)
                                    .Set("Description", Definition.ParamDescription)
                                    .Set("Units", Definition.Units)
                                    .Where("@rid").Equals(new ORID(Definition.PORID))
                                    .Run();
                            }
                            catch (Exception ex)
                            {
                                Par = null;
                                Error = ex.Message;
                            }
                        }
                        // A result is returned only when both vertices were found and updated.
                        // Otherwise the last Error set wins.
                        if (Rvt != null && Par != null)
                        {
                            var Conn = Book.Database.Select()
                                .From("UsesModelParameter")
                                .Where("in")
                                .Equals(Rvt.ORID)
                                .And("out")
                                .Equals(Par.ORID)
                                .ToList();
                            // Creates the UsesModelParameter edge only if it is missing, so
                            // repeated updates do not duplicate it.
                            if (Conn.Count == 0)
                                Book.Database.Create.Edge("UsesModelParameter").From(Par.ORID).To(Rvt.ORID).Run();
                            // Both vertices are read again, so the result shows the updated values.
                            return new Dictionary<string, Object>{
                                                    { "Parameter", new RevitParameter(Book, Book.Database.Select().From("Parameters").Where("@rid").Equals(Par.ORID).ToList()[0],
                                                        Book.Database.Select().From("RevitParameters").Where("@rid").Equals(Rvt.ORID).ToList()[0]) },
                                                    { "Error", Error }};
                        }
                    }
                }
            }
            return new Dictionary<string, Object>{
                { "Parameter", null },
                { "Error", Error }
            };
        }

        /// <summary>
        ///  Creates a dictionary of revit parameters based on all recipes and recipe parameters in the Book.
        /// </summary>
        /// <param name="Book">Book of Recipes</param>
        /// <returns name="RevitParametersByName">Dictionary of RevitParameters referenced by Revit parameter Name</returns>
        public static Dictionary<string, RevitParameter> MachingParametersByBook(Book Book)
        {
            string sqlQuery = new OTraverse(Book.ORID).Out("DefaultRecipeParameter").WhereClass("Parameters").ToString();
            List<ODocument> docList = Book.Database.Query(sqlQuery);
            Dictionary<string, RevitParameter> returnValue = new Dictionary<string, RevitParameter>();
            // The class filter leaves out the Book vertex, so [0] is the first DefaultRecipeParameter
            // target. It is skipped when it has no Revit parameter.
            if (docList.Count > 0)
            {
                RevitParameter param = ByParameterDoc(Book, docList[0]);
                if (param != null) returnValue.Add(param.NameInRevit, param);
            }

            // The traverse runs through Needs, NeedsWhat and MatchingOn, so it also reaches the
            // recipes' parameters.
            sqlQuery = new OTraverse(Book.ORID).Out("Needs", "NeedsWhat", "MatchingOn").WhereClass("Parameters").ToString();
            docList = Book.Database.Query(sqlQuery);
            foreach (ODocument Doc in docList)
            {
                var Param = ByParameterDoc(Book, Doc);
                if (Param != null && !returnValue.ContainsKey(Param.NameInRevit)) returnValue.Add(Param.NameInRevit, Param);
            }

            return returnValue;
        }

        /// <summary>
        ///  Creates a dictionary of revit parameters based on all attributes of a recipe.
        /// </summary>
        /// <param name="Ingredient">Recipe</param>
        /// <returns name="RevitParameters">Dictionary of RevitParameters</returns>
        public static Dictionary<string, RevitParameter> ByIngredient(Ingredient Ingredient, DesignPhase DesignPhase, Discipline Discipline)
        {
            Dictionary<string, RevitParameter> returnValue = new Dictionary<string, RevitParameter>();

            // Collects every Parameters vertex reachable through DefinedBy, CalculatedBy or
            // UsesParameter edges.
            string sqlQuery = new OTraverse(Ingredient.ORID).Out("DefinedBy", "CalculatedBy", "UsesParameter").WhereClass("Parameters").ToString();
            List<ODocument> docList = Ingredient.Owner.Database.Query(sqlQuery);
            foreach (ODocument Doc in docList)
            {
                var Param = ByParameterDoc(Ingredient.Owner, Doc);
                if (Param != null && !returnValue.ContainsKey(Param.NameInRevit)) returnValue.Add(Param.NameInRevit, Param);
            }

            return returnValue;
        }

        /// <summary>
        ///  Creates a dictionary of dictionaries of dictionaris of revit parameters based on all BIKnots in a Book. First key is revit parameter that matches recipe and second key
        ///  is matching value that ties the recipe to the object in the revit model
        /// </summary>
        /// <param name="Book">Book of Recipes</param>
        /// <param name="DesignPhase">Design Phase. If DesignPhase is passed for filtering, any revit parameter used in recipes with different design phases will not be included. </param>
        /// <param name="Discipline">Discipilne. If Discipline is passed for filtering, any revit parameter used in recipes with different disciplines will not be included. </param>
        /// <returns name="RevitMachingParametersByBook">RevitParametersByRecipe</returns>
        public static Dictionary<string, Dictionary<string, Dictionary<string, RevitParameter>>> ByBook(Book Book, DesignPhase DesignPhase = null, Discipline Discipline = null)
        {
            if (Book == null)
            {
                throw new InvalidOperationException("Book is null");
            }
            Dictionary<string, Dictionary<String, Dictionary<string, RevitParameter>>> returnValue = new Dictionary<string, Dictionary<string, Dictionary<string, RevitParameter>>>();
            string sqlQuery = new OTraverse(Book.ORID).Out("Needs").WhereClass("BIKnots").ToString();
            List<ODocument> docList = Book.Database.Query(sqlQuery);
            foreach (ODocument Doc in docList)
            {
                BIKnot Knot = new BIKnot(Book, Doc, false);
                RevitParameter MatchingParameter = null;
                Dictionary<string, RevitParameter> ParameterDictionary = null;
                // A knot without its own matching parameter falls back to the Book default.
                if (Knot.MatchingParameter == null) 
                    MatchingParameter = Book.DefaultRecipeParameter;
                else 
                    MatchingParameter = Knot.MatchingParameter;
                // Knots with no matching parameter and no Book default are skipped.
                if(MatchingParameter!=null) // only find parameters if matching parameter exists. otherwise, skip it
                {
                    if (returnValue.ContainsKey(MatchingParameter.NameInRevit))
                    {
                        if (returnValue[MatchingParameter.NameInRevit].ContainsKey(Knot.MatchingValue))
                        {
                            ParameterDictionary = returnValue[MatchingParameter.NameInRevit][Knot.MatchingValue];
                        }
                        else
                        {
                            ParameterDictionary = new Dictionary<string, RevitParameter>();
                            returnValue[MatchingParameter.NameInRevit].Add(Knot.MatchingValue, ParameterDictionary);
                        }
                    }
                    else
                    {
                        var byValue = new Dictionary<string, Dictionary<string, RevitParameter>>();
                        ParameterDictionary = new Dictionary<string, RevitParameter>();
                        byValue.Add(Knot.MatchingValue, ParameterDictionary);
                        returnValue.Add(MatchingParameter.NameInRevit, byValue);
                    }
                    // Several knots with the same key pair merge into one inner dictionary,
                    // keeping the first parameter found for each name. A knot without an
                    // Ingredient throws here.
                    var ingredientParameters = ByIngredient(Knot.Ingredient, DesignPhase, Discipline);
                    foreach (KeyValuePair<string, RevitParameter> kvp in ingredientParameters)
                    {
                        if (!ParameterDictionary.ContainsKey(kvp.Key)) ParameterDictionary.Add(kvp.Key, kvp.Value);
                    }
                }
            }
            return returnValue;
        }

        /// <summary>
        ///  Creates a dictionary of revit parameters based on all aggregate definitions.
        /// </summary>
        /// <param name="Book">Book of Recipes</param>
        /// <param name="DesignPhase">Design Phase.</param>
        /// <param name="Discipline">Discipline.</param>
        /// <returns name="RevitParameters">RevitParametersByRecipe</returns>
        public static Dictionary<string, RevitParameter> AggregateParamtersByBook(Book Book, DesignPhase DesignPhase, Discipline Discipline)
        {
            Dictionary<string, RevitParameter> returnValue = new Dictionary<string, RevitParameter>();

            string sqlQuery = new OTraverse(Book.ORID).Out("Needs", "NeedsWhat", "UnitedBy", "NextUnitedBy", "OnParameter").WhereClass("Parameters").ToString();
            List<ODocument> docList = Book.Database.Query(sqlQuery);
            foreach (ODocument Doc in docList)
            {
                var Param = ByParameterDoc(Book, Doc);
                if (Param != null && !returnValue.ContainsKey(Param.NameInRevit)) returnValue.Add(Param.NameInRevit, Param);
            }
            return returnValue;
        }
    }

    /// <summary>
    /// JSON shape for a cost and Revit parameter pair. The Revit vertex's ORID uses the key "ORID",
    /// and the cost vertex's uses "Param ORID".
    /// </summary>
    class JSONRevitParameterDef
    {
        [JsonProperty("Param ORID")]
        internal string PORID = null;

        [JsonProperty("Param Name dB")]
        internal string ParamName = null;

        [JsonProperty("Param Description")]
        internal string ParamDescription = null;

        [JsonProperty("Param Units")]
        internal string Units = null;

        [JsonProperty("ORID")]
        internal string RORID = null;

        [JsonProperty("Param Shared Guid")]
        internal string Shared_Guid = null;

        [JsonProperty("Param Name in Revit")]
        internal string Name = null;

        [JsonProperty("Delete")]
        internal bool Delete = false;
    }
}
