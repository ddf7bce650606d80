/*
 * Wraps one vertex of the OrientDB class "ICKnots". Through outgoing edges, the vertex ties an
 * Ingredient to a Calculation and, optionally, to design phases, disciplines and model options.
 * The loading constructor traverses those edges and sorts every document it reaches into a field
 * by its class. The Has* methods and FitsTrigger then test other objects against these filter
 * sets, and a missing set counts as "matches everything" in the Has* methods. ByJSON finds or
 * creates the vertex from a JSON definition and adds the edges only while no Calculation is
 * reachable from it yet. It collects every lookup or creation problem into an error list returned
 * beside the knot instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Orient.Client;
using Autodesk.DesignScript.Runtime;
using Newtonsoft.Json;

namespace BIMBook
{
    // Assymption: one Ingredient based on recipe with 1 (or zero) Calculation('s)

    public class ICKnot
    {
        /// <summary>
        /// Book whose Database every query and edge creation goes through; both constructors set
        /// it.
        /// </summary>
        Book _owner;

        /// <summary>
        /// Backing ICKnots document; it stays null when the creating constructor gets a null Book,
        /// and then ORID throws on access.
        /// </summary>
        ODocument _vertex;
        Ingredient _ingredient;
        Calculation _calculation;
        /// <summary>
        /// The filter dictionaries are keyed by Name and stay null until the traversal in the
        /// loading constructor reaches a document of the matching class.
        /// </summary>
        Dictionary<string, DesignPhase> _designPhase;
        Dictionary<string, Discipline> _discipline;
        Dictionary<string, ProjectOption> _modelOption;

        /// <summary>
        /// RID of the backing vertex, used by ByJSON to build its traversal query text.
        /// </summary>
        internal ORID ORID
        {
            get { return _vertex.ORID; }
        }

        public Ingredient Ingredient { get => _ingredient; }
        public Calculation Calculation { get => _calculation; }
        public Dictionary<string, DesignPhase> DesignPhases { get => _designPhase; }
        public Dictionary<string, Discipline> Disciplines { get => _discipline; }
        public Dictionary<string, ProjectOption> ProjectOptions { get => _modelOption; }

        /// <summary>
        /// A null or empty discipline set means no filter, so every discipline passes; otherwise
        /// only the Name is compared. Example: with disciplines {"A"}, a discipline named "A"
        /// returns true and "B" returns false.
        /// </summary>
        internal bool HasDiscipline(Discipline discipline)
        {
            if (_discipline == null) return true;
            else
            if (_discipline.Count == 0) return true;
            else
            return _discipline.ContainsKey(discipline.Name);
        }

        /// <summary>
        /// Same rule as HasDiscipline: no design-phase filter accepts every phase, otherwise the
        /// Name must be a key.
        /// </summary>
        internal bool HasDesignPhase( DesignPhase designPhases)
        {
            if (_designPhase == null) return true;
            else
            if (_designPhase.Count == 0) return true;
            else
            return _designPhase.ContainsKey(designPhases.Name);
        }

        /// <summary>
        /// Same rule again, checked against the names loaded from "ModelOptions" documents.
        /// </summary>
        internal bool HasModelOption( ProjectOption projectOption)
        {
            if (_modelOption == null) return true;
            else
            if (_modelOption.Count == 0) return true;
            else
            return _modelOption.ContainsKey(projectOption.Name);
        }


        /// <summary>
        /// When Ingredient is null, the traversal also follows DefinedBy edges inward, because that
        /// edge points from the Ingredient to this knot. With an Ingredient given, only the four
        /// outgoing edge classes are followed and the passed object is kept unless an Ingredients
        /// document is still reached.
        /// </summary>
        internal ICKnot(
            Book Book,
            ODocument ICKnotDoc,
            Ingredient Ingredient)
        {
            _owner = Book;
            _vertex = ICKnotDoc;

            _ingredient = Ingredient;

            string query = null;

            if (Ingredient == null)
            {
                // Traverse for the first instance of an Ingredient going in
                query = new OTraverse(_vertex.ORID)
                     .Out("CalculatedBy",
                     "CaculatedWhen",
                     "CalculationRequestee",
                     "CalculationNeedsFor")
                     .In("DefinedBy")
                     .ToString();
            }
            else
            {
                // Go down to the Calculation classes
                query = new OTraverse(_vertex.ORID)
                     .Out("CalculatedBy",
                     "CaculatedWhen",
                     "CalculationRequestee",
                     "CalculationNeedsFor")
                     .ToString();
            }

            // Documents whose class is not in the switch are skipped.
            List<ODocument> result = Book.Database.Query(query);

            foreach (var doc in result)
            {
                // Sort based on class, there should be no others than mentioned 
                switch (doc.OClassName)
                {
                    // If several Ingredients or Calculations documents come back, each overwrites
                    // the field, so the last one in query order is kept.
                    case "Ingredients":
                        _ingredient = new Ingredient(Book, doc, false);
                        break;
                    case "Calculations":
                        _calculation = new Calculation(Book, doc);
                        break;
                    case "DesignPhases":
                        // The dictionaries are created lazily so that null keeps meaning "no
                        // filter". Add throws ArgumentException on a duplicate Name, which aborts
                        // the constructor.
                        if (_designPhase == null)
                            _designPhase = new Dictionary<string, DesignPhase>();
                        DesignPhase dp = new DesignPhase(Book, doc);
                        _designPhase.Add(dp.Name, dp);
                        break;
                    case "Disciplines":
                        if (_discipline == null)
                            _discipline = new Dictionary<string, Discipline>();
                        Discipline d = new Discipline(Book, doc);
                        _discipline.Add(d.Name, d);
                        break;
                    case "ModelOptions":
                        if (_modelOption == null)
                            _modelOption = new Dictionary<string, ProjectOption>();
                        ProjectOption o = new ProjectOption(Book, doc);
                        _modelOption.Add(o.Name, o);
                        break;
                }

            }
        }

        /// <summary>
        /// Creates a new, empty ICKnots vertex with no edges and no filters. With a null Book
        /// nothing is created and _vertex stays null.
        /// </summary>
        internal ICKnot(Book Book)
        {
            _vertex = null;
            _owner = Book;
            if(_owner != null)
            {
                // Make new vertex in ICKnots class
                _vertex = _owner.Database
                    .Create
                    .Vertex("ICKnots")
                    .Run();
            }
        }

        /// <summary>
        /// Combines the three filters with OR. A null design-phase set makes the knot fit at once,
        /// and the || short-circuit then skips the other checks. A null discipline or option set
        /// adds nothing. Example: phases {"P1"} against a knot with {"P2"} gives false; disciplines
        /// {"W"} against {"W"} then makes it true.
        /// </summary>
        internal bool FitsTrigger(BIKnot Knot)
        {
            bool fit = false;

            if (_designPhase == null) fit = true;
            else
            {
                // Count() > 0 means at least one Name is shared.
                fit = _designPhase.Keys.Intersect(Knot.DesignPhases.Keys).Count() > 0;
            }
            if (_discipline != null)
            {
                fit = fit || _discipline.Keys.Intersect(Knot.Disciplines.Keys).Count() > 0;
            }
            if (_modelOption != null)
            {
                fit = fit || _modelOption.Keys.Intersect(Knot.ProjectOptions.Keys).Count() > 0;
            }
            return fit;
        }

        /// <summary>
        /// Dynamo node with two named outputs. Lookup failures become entries in "Errors" instead
        /// of exceptions, and "ICKnot" may be null.
        /// </summary>
        [MultiReturn(new[] {"ICKnot","Errors" })]
        public static Dictionary<string,object> ByJSON(
            Book Book,
            string JSON)
        {
            List<string> errors = new List<string>();

            List<ODocument> result = null;

            ICKnot ic = null;

            // A null Book or JSON adds a single error and returns a null knot without touching the
            // database.
            if (Book == null)
                errors.Add("Book is null");
            else
            if (JSON == null)
                errors.Add("JSON empty");
            else
            {

                // Convert json to Value
                JSONICKnotDef def = JsonConvert.DeserializeObject<JSONICKnotDef>(JSON);

                bool missing = false;
                // "NEW" is matched case-insensitively and always creates a fresh vertex.
                if (def.ORID.ToUpper().Equals("NEW"))
                {
                    missing = true;
                }
                else
                {
                    result = Book.Database.Select()
                        .From("ICKnots")
                        .Where("@rid").Equals(def.ORID)
                        .ToList();

                    // An unknown RID is reported and a new knot is created anyway; that vertex
                    // gets its own RID, not def.ORID.
                    if (result.Count == 0)
                    {
                        errors.Add(string.Format("Missing ICKnot in database. {0} should be available!, recreated", def.ORID));
                        missing = true;
                    }
                    else
                    {
                        // Loaded with a null Ingredient so the traversal also picks up the
                        // defining Ingredient over DefinedBy.
                        ic = new ICKnot(Book, result[0], null);
                    }
                }

                if (missing)
                {
                    // A failed creation leaves ic null, and the linking step below is then
                    // skipped.
                    try
                    {
                        ic = new ICKnot(Book);
                    }
                    catch (Exception e)
                    {
                        ic = null;
                        errors.Add(e.Message);
                    }
                }

                // Link with Ingredient; a knot that could not be created gets no links
                result = ic == null ? null : Book.Database.Query("SELECT FROM (TRAVERSE out() FROM " + ic.ORID.RID
                    + ") WHERE @class = 'Calculations'");
                // Linking runs only for a knot with no Calculation reachable, which covers new
                // knots and existing unlinked ones. For a knot that already has a Calculation,
                // nothing from the JSON is applied.
                if(result != null && result.Count == 0)
                {
                    // Not already linked to an ingredient and recipe
                    string[] codes = def.Ingredient.Split('.');
                    // The ingredient code needs at least four dot-separated parts. Example:
                    // "P.10.20.3" gives prefix "P", RecipeCode "10.20" and index "3". Fewer parts
                    // yield an empty list and the missing-Ingredient error; extra parts are
                    // ignored.
                    result = codes.Length < 4 ? new List<ODocument>() : Book.Database.Select()
                        .From("Ingredients")
                        .Where("RecipeCode")
                        .Equals(codes[1] + "." + codes[2])
                        .And("RecipeCodePrefix").Equals(codes[0])
                        .And("RecipeCodeIndex").Equals(codes[3])
                        .ToList();
                    if (result.Count == 0)
                    {
                        errors.Add(string.Format("Missing Ingredient in database. {0} should be available!", def.Ingredient));
                    }
                    else
                    {
                        // make link to ICKnot
                        try
                        {
                            // The DefinedBy edge runs from the Ingredient to the knot, which is
                            // why the loading constructor follows it with In.
                            Book.Database.Create
                                .Edge("DefinedBy")
                                .From(result[0].ORID)
                                .To(ic._vertex.ORID)
                                .Run();
                        }
                        catch (Exception e)
                        {
                            errors.Add(e.Message);
                        }
                    }

                    // Link with Calculation
                    result = Book.Database.Select()
                        .From("Calculations")
                        .Where("Name")
                        .Equals(def.Calculation)
                        .ToList();
                    // Each link is attempted on its own, so the Calculation is still linked when
                    // the Ingredient lookup failed.
                    if (result.Count == 0)
                    {
                        errors.Add(string.Format("Missing calculation in database. {0} should be available!", def.Calculation));
                    }
                    else
                    {
                        // make link to ICKnot
                        try
                        {
                            // Once this CalculatedBy edge exists, the check above makes later
                            // ByJSON calls for this knot skip all linking.
                            Book.Database.Create
                                .Edge("CalculatedBy")
                                .From(ic._vertex.ORID)
                                .To(result[0].ORID)
                                .Run();
                        }
                        catch (Exception e)
                        {
                            errors.Add(e.Message);
                        }
                    }

                    // Link with Design Phase
                    if (def.DesignPhase != "-")
                    {
                        // A DesignPhase of "-" adds no edge. The knot then loads with a null phase
                        // set, which FitsTrigger treats as a match.
                        result = Book.Database.Select()
                            .From("DesignPhases")
                            .Where("Name")
                            .Equals(def.DesignPhase)
                            .ToList();
                        if (result.Count == 0)
                        {
                            errors.Add(string.Format("Missing designphase in database. {0} should be available!", def.DesignPhase));
                        }
                        else
                        {
                            // make link to ICKnot
                            try
                            {
                                // The edge class name "CaculatedWhen" must stay identical to the
                                // one the loading constructor traverses, or the phase is never
                                // loaded.
                                Book.Database.Create
                                    .Edge("CaculatedWhen")
                                    .From(ic._vertex.ORID)
                                    .To(result[0].ORID)
                                    .Run();
                            }
                            catch (Exception e)
                            {
                                errors.Add(e.Message);
                            }
                        }
                    }

                    // Link with (tenderee) Discipline
                    if (def.Discipline != "-")
                    {
                        // "-" skips the discipline. Otherwise the Name is looked up and linked
                        // through CalculationRequestee.
                        result = Book.Database.Select()
                            .From("Disciplines")
                            .Where("Name")
                            .Equals(def.Discipline)
                            .ToList();
                        if (result.Count == 0)
                        {
                            errors.Add(string.Format("Missing Discipline in database. {0} should be available!", def.Discipline));
                        }
                        else
                        {
                            // make link to ICKnot
                            try
                            {
                                Book.Database.Create
                                    .Edge("CalculationRequestee")
                                    .From(ic._vertex.ORID)
                                    .To(result[0].ORID)
                                    .Run();
                            }
                            catch (Exception e)
                            {
                                errors.Add(e.Message);
                            }
                        }
                    }

                    // Link with project options
                    if(def.ModelOption != "-")
                    {
                        // Model options live in the "ModelOptions" class and are loaded back into
                        // ProjectOptions through the CalculationNeedsFor edge.
                        result = Book.Database.Select()
                            .From("ModelOptions")
                            .Where("Name")
                            .Equals(def.ModelOption)
                            .ToList();
                        if (result.Count == 0)
                        {
                            errors.Add(string.Format("Missing ModelOption in database. {0} should be available!", def.ModelOption));
                        }
                        else
                        {
                            // make link to ICKnot
                            try
                            {
                                Book.Database.Create
                                    .Edge("CalculationNeedsFor")
                                    .From(ic._vertex.ORID)
                                    .To(result[0].ORID)
                                    .Run();
                            }
                            catch (Exception e)
                            {
                                errors.Add(e.Message);
                            }
                        }
                    }

                }
            }

            // The returned knot was built before the edges above were added, so its fields do not
            // show the new links until it is loaded again.
            return new Dictionary<string, object>
            { { "ICKnot", ic },{ "Errors", errors } };
        }
    }
}
