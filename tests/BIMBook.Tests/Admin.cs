using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Orient.Client;
using Xunit;

// The stand-in database is shared by the whole process, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BIMBook.Tests
{
    /// <summary>
    /// Each test starts on an emptied database and stores, as the database administrator would,
    /// what no node creates; everything else goes through the nodes.
    /// </summary>
    public abstract class Admin : IDisposable
    {
        protected const string BookName = "Test Cookbook";
        protected readonly ODatabase Db = new ODatabase("localhost", 2424, "BIMBook", ODatabaseType.Graph, "root", "");
        protected Book Book;
        protected RevitParameter Length, Width, TypeCode;

        protected Admin() { Db.Empty(); }

        public void Dispose() { Db.Dispose(); }

        protected ODocument Vertex(string className, params object[] fields)
        {
            var create = Db.Create.Vertex(className);
            for (int i = 0; i < fields.Length; i += 2) create.Set((string)fields[i], fields[i + 1]);
            return create.Run();
        }

        protected void Edge(string className, ORID from, ORID to)
        {
            Db.Create.Edge(className).From(from).To(to).Run();
        }

        protected Book OpenBook(string name = BookName)
        {
            if (Db.Select().From("BIMCookBooks").Where("Name").Equals(name).ToList().Count == 0)
                Vertex("BIMCookBooks", "Name", name, "Description", "cost cookbook");
            return Book = Book.ByName(name, "localhost", 2424, "root", "");
        }

        /// <summary>A JSON object as a graph hands it to a ByJSON node: key, value, key, value...</summary>
        protected static string Json(params object[] pairs)
        {
            var map = new Dictionary<string, object>();
            for (int i = 0; i < pairs.Length; i += 2) map.Add((string)pairs[i], pairs[i + 1]);
            return JsonConvert.SerializeObject(map);
        }

        /// <summary>The node's output under key, after checking that it reported no error.</summary>
        protected static T Ok<T>(Dictionary<string, object> output, string key)
        {
            object errors = output.ContainsKey("Errors") ? output["Errors"] : output["Error"];
            Assert.True(errors == null || ((List<string>)errors).Count == 0, string.Join("; ", (List<string>)errors ?? new List<string>()));
            return (T)output[key];
        }

        protected RevitParameter Parameter(string name, string nameInRevit, string units)
        {
            return Ok<RevitParameter>(RevitParameter.ByJSONForRevit(Book, Json("Param ORID", "NEW", "Param Name dB", name,
                "Param Description", name + " of the element", "Param Units", units, "ORID", "NEW",
                "Param Shared Guid", "guid-" + nameInRevit, "Param Name in Revit", nameInRevit, "Delete", false)), "Parameter");
        }

        protected static string IngredientJson(string orid, string function, string definition)
        {
            return Json("ORID", orid, "Name", "Concrete wall", "Description", "poured wall", "Prefix", "P", "RecipeCode", "A.B",
                "Index", "3", "Remarks", "in situ", "AggregateFunction", function, "AggregateDefinition", definition, "IsAction", false);
        }

        protected static string RecipeJson(string orid, string link, string template, string name, string code)
        {
            return Json("ORID", orid, "RecipeLink", link, "Template", template, "Name", name, "Code", code,
                "Wildcard", code + "*", "Aggregate", true, "ShowDetail", false, "Show", true, "Delete", false);
        }

        /// <summary>
        /// A small cookbook: parameters Length, Width and Type Code (the default recipe parameter),
        /// an aggregate function "Total" with the given formula (the ingredient uses none when it is
        /// null), an aggregate definition "ByWidth" on
        /// Width, the calculation Area = L*B, phase Design, discipline Civil, option Base,
        /// ingredient P.A.B.3, its BI knot on Type Code = "W1", its IC knot for phase Design, and
        /// recipes A (root of template Standard) and A.B under it.
        /// </summary>
        protected Book Cookbook(string formula = "sum()", bool auto = false, bool onCode = false)
        {
            OpenBook();
            Length = Parameter("Length", "Rvt Length", "m");
            Width = Parameter("Width", "Rvt Width", "m");
            TypeCode = Parameter("Type Code", "Assembly Code", "-");
            Edge("DefaultRecipeParameter", Book.ORID, TypeCode.ParamORID);
            OpenBook();
            Vertex("AggregateFunctions", "Name", "Total", "Description", "aggregates the groups", "Formula", formula ?? "");
            ODocument definition = Vertex("AggregateDefinitions", "Name", "ByWidth", "Description", "groups by width",
                "AggregateAuto", auto, "AggregateOnEstimateCode", onCode, "MatchingValue", null);
            Edge("OnParameter", definition.ORID, Width.ParamORID);
            Vertex("ExportTemplates", "Name", "Standard", "Description", "bill of quantities");
            Ok<DesignPhase>(DesignPhase.ByJSON(Book, Json("ORID", "NEW", "Name", "Design", "Description", "design phase")), "DesignPhase");
            Ok<Discipline>(Discipline.ByJSON(Book, Json("ORID", "NEW", "Name", "Civil", "Description", "civil works")), "Discipline");
            Ok<ProjectOption>(ProjectOption.ByJSON(Book, Json("ORID", "NEW", "Name", "Base", "Description", "base option")), "ModelOption");
            Ok<Calculation>(Calculation.ByJSON(Book, Json("ORID", "NEW", "Name", "Area", "Description", "wall area", "Formula", "L*B",
                "Parameters", "L,B", "Units", "m2", "Constants", new object[0], "CalculationParameters", new[] {
                    new { ParamInFormula = "L", AssociatedParam = "Length" }, new { ParamInFormula = "B", AssociatedParam = "Width" } })), "Calculation");
            Ok<Ingredient>(Ingredient.ByJSON(Book, IngredientJson("NEW", formula == null ? "-" : "Total", "ByWidth")), "Ingredient");
            Ok<BIKnot>(BIKnot.ByJSON(Book, Json("ORID", "NEW", "Book", BookName, "Ingredient", "P.A.B.3", "MatchingParameter", "Type Code",
                "MatchingValue", "W1", "DesignPhase", "-", "Discipline", "-", "ModelOption", "-")), "BIKnot");
            Ok<ICKnot>(ICKnot.ByJSON(Book, Json("ORID", "NEW", "Ingredient", "P.A.B.3", "Calculation", "Area",
                "DesignPhase", "Design", "Discipline", "-", "ModelOption", "-")), "ICKnot");
            Ok<Recipe>(Recipe.ByJSON(Book, RecipeJson("NEW", "-", "Standard", "Walls", "A")), "Recipes");
            Ok<Recipe>(Recipe.ByJSON(Book, RecipeJson("NEW", "A", "-", "Concrete walls", "A.B")), "Recipes");
            return Book;
        }
    }
}
