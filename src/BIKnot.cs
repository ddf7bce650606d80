/*
 * Represents a BIKnots vertex that ties a matching value to an ingredient. The knot can be limited
 * to certain design phases, disciplines and model options, and can name its own matching
 * parameter. The document constructor traverses the knot's outgoing edges and sorts the reached
 * vertices into fields by class; the JSON constructor creates the vertex and its Needs edge from
 * the book. ByJSON creates or updates a knot and, when the knot has no links yet, adds the
 * NeedsWhat and MatchingOn edges. ByMatchingParamAndValue queries knots by value and then filters
 * them against a model version's discipline, phase and option.
 */
using Autodesk.DesignScript.Runtime;
using Newtonsoft.Json;
using Orient.Client;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BIMBook
{
    /// <summary>
    /// Matching value definition in a book
    /// </summary>
    public class BIKnot
    {
        private Book _owner = null;
        private ODocument _vertex = null;
        private Ingredient _ingredient = null;
        /// <summary>
        /// These three dictionaries stay null until a vertex of the matching class is found; the
        /// Has methods below read null or empty as no restriction.
        /// </summary>
        private Dictionary<string, DesignPhase> _designPhase = null;
        private Dictionary<string, Discipline> _discipline = null;
        private Dictionary<string, ProjectOption> _modelOption = null;
        /// <summary>
        /// Null when no Parameters vertex is reached; callers then fall back to the book's
        /// DefaultRecipeParameter.
        /// </summary>
        private RevitParameter _matchingParameter = null;
        //***** Properties *****//

        /// <summary>
        /// Returns the Book used to create the BIKnot
        /// </summary>
        public Book Owner { get { return _owner; } }
        public ORID ORID { get { return _vertex.ORID; } }
        /// <summary>
        /// Returns the Ingredient associated with the BIKnot
        /// </summary>
        public Ingredient Ingredient { get { return _ingredient; } }

        /// <summary>
        /// Returns the Design Phases associated with the BIKnot. May be empty
        /// </summary>
        public Dictionary<string, DesignPhase> DesignPhases { get { return _designPhase; } }

        /// <summary>
        /// Returns the Disciplines associated with the BIKnot. May be empty
        /// </summary>
        public Dictionary<string, Discipline> Disciplines { get { return _discipline; } }

        /// <summary>
        /// Returns the Model Options associated with the BIKnot. , May be empty
        /// </summary>
        public Dictionary<string, ProjectOption> ProjectOptions { get { return _modelOption; } }

        /// <summary>
        /// Matching parameter type of the BIKnot
        /// </summary>
        public RevitParameter MatchingParameter { get { return _matchingParameter; } }

        /// <summary>
        /// Matching parameter value of the BIKnot
        /// </summary>
        public string MatchingValue { get { return _vertex["MatchingValue"].ToString(); } }

        /// <summary>
        /// Gets all BIKnots in a model version that match certain matching value
        /// </summary>
        /// <param name="modelVersion">Model Version</param>
        /// <param name="MatchingValue">Matching Value which will be used to search for BIKnots</param>
        /// <returns name="BIKnot">BIKnots that match criteria</returns>
        public static List<BIKnot> ByMatchingParamAndValue(ModelVersion modelVersion, string MatchingParameter, string MatchingValue)
        {
            // A null version throws, unlike ByJSON, which reports problems in its Errors list.
            if (modelVersion == null)
            {
                throw new InvalidOperationException("version is null");
            }
            List<BIKnot> returnValue = new List<BIKnot>();
            // Collects BIKnots reachable from the book through Needs and MatchingOn edges, then
            // keeps only those whose stored MatchingValue equals the argument.
            string sqlQuery = new OTraverse(modelVersion.Owner.ORID)
                .Out("Needs", "MatchingOn")
                .WhereClass("BIKnots")
                .ToString();
            sqlQuery = (new OSqlSelect().Select().From("(" + sqlQuery + ")").Where("MatchingValue").Equals(MatchingValue)).ToString();
            List<ODocument> docList = modelVersion.Owner.Database.Query(sqlQuery);

            foreach (ODocument Doc in docList)
            {
                // A full load is needed so that the phase, discipline and option dictionaries are
                // filled before the filters run.
                var Knot = new BIKnot(modelVersion.Owner, Doc, false);
                // Each test passes when the knot has no entries of that kind; a knot linked to
                // disciplines A and B passes only when the version's discipline is named A or B.
                bool DPMatch = Knot.HasDiscipline(modelVersion.Discipline) && Knot.HasDesignPhase(modelVersion.DesignPhase) && Knot.HasModelOption(modelVersion.ProjectOption);
                if (DPMatch)
                {
                    RevitParameter MatchingParameterType = null;
                    // Knots without their own MatchingOn parameter are compared by the book's
                    // default recipe parameter; when neither exists the knot is skipped.
                    if (Knot.MatchingParameter == null) 
                        MatchingParameterType = modelVersion.Owner.DefaultRecipeParameter;
                    else 
                        MatchingParameterType = Knot.MatchingParameter;
                    if (MatchingParameterType != null)
                    {
                        // The parameter comparison uses the Revit name, not the database name, and
                        // knots without an ingredient are dropped.
                        if (MatchingParameterType.NameInRevit == MatchingParameter && Knot.MatchingValue == MatchingValue && Knot.Ingredient != null)
                            returnValue.Add(Knot);
                    }
                }
            }
            return returnValue;
        }

        /// <summary>
        /// A full load follows every outgoing edge class. A LightWeight load follows only
        /// MatchingOn, NeedsFor, NeedsWhen, Requestee and NeedsWhat.
        /// </summary>
        internal BIKnot(Book Book, ODocument BIKnotDoc, bool LightWeight)
        {
            _owner = Book;
            _vertex = BIKnotDoc;
            _designPhase = null;
            _discipline = null;
            _modelOption = null;

            // Out() with no edge classes follows every outgoing edge class; the traversal also
            // returns the knot itself, whose class matches no case below and is ignored.
            string sqlQuery = new OTraverse(_vertex.ORID)
                .Out()
                .ToString();
            if (LightWeight)
            {
                sqlQuery = new OTraverse(_vertex.ORID)
                    .Out("MatchingOn", "NeedsFor", "NeedsWhen", "Requestee", "NeedsWhat")
                    .ToString();
            }

            List<ODocument> docList = Book.Database.Query(sqlQuery);
            foreach (ODocument Doc in docList)
            {
                // Each reached document fills the field for its class; a later Parameters or
                // Ingredients document replaces an earlier one, and two phases, disciplines or
                // options with the same name make Dictionary.Add throw.
                switch (Doc.OClassName)
                {
                    case "Ingredients":
                        // The ingredient is loaded with the same LightWeight flag as the knot.
                        _ingredient = new Ingredient(Book, Doc, LightWeight);
                        break;
                    case "Parameters":
                        _matchingParameter=RevitParameter.ByParameterDoc(Book, Doc);
                        break;
                    case "DesignPhases":
                        if (_designPhase == null) _designPhase = new Dictionary<string, DesignPhase>();
                        var phase = new DesignPhase(Book, Doc);
                        _designPhase.Add(phase.Name, phase);
                        break;
                    case "Disciplines":
                        if (_discipline == null) _discipline = new Dictionary<string, Discipline>();
                        var discipline = new Discipline(Book, Doc);
                        _discipline.Add(discipline.Name, discipline);
                        break;
                    case "ModelOptions":
                        if (_modelOption == null) _modelOption = new Dictionary<string, ProjectOption>();
                        var option = new ProjectOption(Book, Doc);
                        _modelOption.Add(option.Name, option);
                        break;
                }
            }
        }

        /// <summary>
        /// Creates a new BIKnots vertex holding only the matching value and links it from the book
        /// with a Needs edge; with a null book nothing is written and the vertex stays null.
        /// Ingredient and parameter links are added afterwards by ByJSON.
        /// </summary>
        internal BIKnot(Book Book, JSONBIKnotDef Definition)
        {
            _vertex = null;
            _owner = Book;
            if (_owner != null)
            {
                _vertex = _owner.Database.Create.Vertex("BIKnots").Set("MatchingValue", Definition.MatchingValue).Run();
                _owner.Database.Create.Edge("Needs").From(Book.ORID).To(_vertex.ORID).Run();
            }
        }

        /// <summary>
        /// Sets the in-memory ingredient only; no edge is written to the database.
        /// </summary>
        internal void SetIngredient(Ingredient Ingredient)
        {
            _ingredient = Ingredient;
        }

        /// <summary>
        /// Matches by name: with no disciplines stored every discipline passes, otherwise only one
        /// whose Name is a key.
        /// </summary>
        internal bool HasDiscipline(Discipline discipline)
        {
            if (_discipline == null) return true;
            if (_discipline.Count == 0) return true;
            return _discipline.ContainsKey(discipline.Name);
        }

        /// <summary>
        /// Same rule as HasDiscipline, applied to design phases.
        /// </summary>
        internal bool HasDesignPhase(DesignPhase designPhases)
        {
            if (_designPhase == null) return true;
            if (_designPhase.Count == 0) return true;
            return _designPhase.ContainsKey(designPhases.Name);
        }

        /// <summary>
        /// Same rule, applied to model options.
        /// </summary>
        internal bool HasModelOption(ProjectOption projectOption)
        {
            if (_modelOption == null) return true;
            if (_modelOption.Count == 0) return true;
            return _modelOption.ContainsKey(projectOption.Name);
        }

        internal void Update(JSONBIKnotDef Definition)
        {
            // Only the stored MatchingValue is written; the other fields of the definition are not
            // used here.
            if (_owner != null)
            {
                _owner.Database.Update(ORID)
                    .Set("MatchingValue",Definition.MatchingValue)
                    .Run();
            }
        }

        /// <summary>
        /// Returns the knot and a list of error messages. A null book or JSON, lookup misses and
        /// failed database writes are reported in Errors, and the knot is null when it could be
        /// neither loaded nor created.
        /// </summary>
        [MultiReturn(new[] { "BIKnot", "Errors" })]
        static public Dictionary<string, Object> ByJSON(Book Book, string JSON)
        {
            List<string> Errors = new List<string>();
            List<ODocument> FoundDocs = null;
            BIKnot Knot = null;
            if (Book == null) Errors.Add("Book is null");
            else if (JSON == null) Errors.Add("JSON empty");
            else
            {
                var Definition = JsonConvert.DeserializeObject<JSONBIKnotDef>(JSON);
                bool needed = false;
                // The ORID value NEW, in any letter case, asks for a new knot; any other value is
                // looked up as an existing record id.
                if (Definition.ORID.ToUpper().Equals("NEW"))
                {
                    needed = true;
                }
                else
                {
                    FoundDocs = Book.Database.Select()
                        .From("BIKnots")
                        .Where("@rid")
                        .Equals(Definition.ORID)
                        .ToList();
                    // A missing record is not fatal: the error is logged and a new knot is created
                    // from the same definition.
                    if (FoundDocs.Count == 0)
                    {
                        Errors.Add(string.Format("Missing BIKnot in database. {0} should be available!, recreated", Definition.ORID));
                        needed = true;
                    }
                    else
                    {
                        // An existing knot is fully loaded, and then its matching value is
                        // overwritten from the definition.
                        Knot = new BIKnot(Book, FoundDocs[0], false);
                        Knot.Update(Definition);
                    }
                }
                if (needed)
                {
                    try
                    {
                        Knot = new BIKnot(Book, Definition);
                    }
                    catch(Exception ex)
                    {
                        Knot = null;
                        Errors.Add(ex.Message);
                    }
                }               
                // When creation failed, Knot is null and no links are made. When the ORID was not
                // NEW, the lookup above filters @rid with a plain string.
                var linkedDocs = Knot == null ? null : Book.Database.Query("SELECT FROM(TRAVERSE out() FROM  " + Knot._vertex.ORID.RID + ") WHERE @class <> 'BIKnots'");
                // Links are added only when the knot reaches no vertex other than BIKnots ones, so
                // an existing knot that already has links keeps its ingredient and parameter
                // unchanged.
                if (linkedDocs != null && linkedDocs.Count == 0)
                {
                    // The ingredient code needs at least four dot-separated parts. "P.A.B.3"
                    // matches prefix P, code A.B and index 3. Fewer parts find no ingredient.
                    string[] IngrSplit = Definition.Ingredient.Split('.');
                    FoundDocs = IngrSplit.Length < 4 ? new List<ODocument>() : Book.Database.Select()
                        .From("Ingredients")
                        .Where("RecipeCode").Equals(IngrSplit[1] + "." + IngrSplit[2])
                        .And("RecipeCodePrefix").Equals(IngrSplit[0])
                        .And("RecipeCodeIndex").Equals(IngrSplit[3])
                        .ToList();
                    if (FoundDocs.Count == 0)
                    {
                        Errors.Add(string.Format("Missing Ingredient in database. {0} should be available!", Definition.Ingredient));
                    }
                    else
                    {
                        try
                        {
                            Book.Database.Create.Edge("NeedsWhat").From(Knot._vertex.ORID).To(FoundDocs[0].ORID).Run();
                        }
                        catch (Exception ex)
                        {
                            Errors.Add(ex.Message);
                        }
                    }
                    // A matching parameter of "-" selects the book default. This sets only the
                    // in-memory field and writes no MatchingOn edge, so a reloaded knot has no
                    // MatchingParameter and callers fall back to the default themselves.
                    if (Definition.MatchingParameter == "-")
                    {
                        Knot._matchingParameter = Book.DefaultRecipeParameter;
                    }
                    else
                    {
                        // Looks up the parameter by its database Name; the first match is linked
                        // with a MatchingOn edge.
                        FoundDocs = Book.Database.Select()
                            .From("Parameters")
                            .Where("Name").Equals(Definition.MatchingParameter)
                            .ToList();
                        if (FoundDocs.Count == 0)
                        {
                            Errors.Add(string.Format("Missing Matching Parameter in database. {0} should be available!", Definition.MatchingParameter));
                        }
                        else
                        {
                            try
                            {
                                Book.Database.Create.Edge("MatchingOn").From(Knot._vertex.ORID).To(FoundDocs[0].ORID).Run();
                            }
                            catch (Exception ex)
                            {
                                Errors.Add(ex.Message);
                            }
                        }
                    }
                }
            }
            return new Dictionary<string, Object>
            {
                { "BIKnot", Knot },
                { "Errors", Errors }
            };
        }
     
    }
}
