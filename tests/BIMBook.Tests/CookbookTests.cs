/*
 * Exercises the cookbook nodes against the shared graph database, which Admin empties before each
 * test. Most tests build the fixture with Cookbook(), call a node's ByJSON or By... method, and
 * then check both the returned dictionary and the vertices and edges left in the store, queried
 * directly through Db. JSON input comes from Json and the Ingredient and Recipe helpers, so a test
 * changes a stored record by putting its RID where "NEW" was. The nodes report problems under an
 * "Error" or "Errors" key, and Ok fails the test when that key holds messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OfficeOpenXml;
using Orient.Client;
using Xunit;

namespace BIMBook.Tests
{
    public class CookbookTests : Admin
    {
        /// <summary>
        /// Builds the full fixture, exports it to a fresh temporary folder and reads the workbook
        /// back with EPPlus, whose rows and columns count from 1.
        /// </summary>
        [Fact]
        public void ExportTemplateToExcelWritesTheEightSheetsFromTheStoredCookbook()
        {
            Cookbook();
            string folder = Directory.CreateTempSubdirectory().FullName;
            // The export names the file after the book, so the test opens "Test Cookbook.xlsx" in
            // that folder.
            Book.ExportTemplateToExcel(Book, folder);

            using (var package = new ExcelPackage(new FileInfo(Path.Combine(folder, BookName + ".xlsx"))))
            {
                var sheets = package.Workbook.Worksheets;
                // The test checks sheet order too: eight sheets in exactly this sequence.
                Assert.Equal(new[] { "Parameters", "Calculations", "AggregateDefinitions", "AggregateFunctions", "Ingredients", "ICKnots", "BIKnots", "Recipes" },
                    sheets.Select(s => s.Name));
                // Single records sit in row 2, so row 3 is the second parameter Cookbook stores,
                // Width; column 6 carries its Revit name.
                Assert.Equal("Rvt Width", sheets["Parameters"].Cells[3, 6].Value);
                Assert.Equal("L*B", sheets["Calculations"].Cells[2, 5].Value);
                // Column 8 keeps the calculation's parameter links as JSON text, so the test looks
                // for one serialized pair rather than comparing the whole cell.
                Assert.Contains("\"AssociatedParam\":\"Width\"", (string)sheets["Calculations"].Cells[2, 8].Value);
                Assert.Equal("Total", sheets["Ingredients"].Cells[2, 9].Value);
                Assert.Equal("ByWidth", sheets["Ingredients"].Cells[2, 10].Value);
                var icKnot = sheets["ICKnots"].Cells;
                // Columns 2 to 6 of the IC knot row hold the ingredient code, the calculation,
                // then phases, disciplines and options as bracketed lists; the two sent as "-"
                // come out empty.
                Assert.Equal(new object[] { "P.A.B.3", "Area", "[Design]", "[]", "[]" }, Enumerable.Range(2, 5).Select(c => icKnot[2, c].Value));
                var biKnot = sheets["BIKnots"].Cells;
                // BI knot columns 2 to 5 hold the book, ingredient code, matching parameter and
                // matching value.
                Assert.Equal(new object[] { BookName, "P.A.B.3", "Type Code", "W1" }, Enumerable.Range(2, 4).Select(c => biKnot[2, c].Value));
                var recipes = sheets["Recipes"].Cells;
                // Recipe columns hold link, template, name and code. A.B was sent with template
                // "-", yet its row shows "Standard", the template of its parent A.
                Assert.Equal(new object[] { "-", "Standard", "Walls", "A" }, Enumerable.Range(2, 4).Select(c => recipes[2, c].Value));
                Assert.Equal(new object[] { "A", "Standard", "Concrete walls", "A.B" }, Enumerable.Range(2, 4).Select(c => recipes[3, c].Value));
            }
        }

        /// <summary>
        /// "Param ORID" addresses the cost parameter and "ORID" its Revit parameter; "NEW" in both
        /// creates the pair.
        /// </summary>
        [Fact]
        public void ByJSONForRevitCreatesUpdatesAndDeletesAParameterPair()
        {
            OpenBook();
            RevitParameter created = Parameter("Length", "Rvt Length", "m");
            Assert.Equal(new[] { "Length", "Rvt Length", "guid-Rvt Length", "m" }, new[] { created.NameInDb, created.NameInRevit, created.SharedGuid, created.Units });
            // Creation links the two records with one UsesModelParameter edge running out of the
            // cost parameter.
            Assert.Single(Db.Select().From("UsesModelParameter").Where("out").Equals(created.ParamORID).ToList());

            // Passing both stored RIDs turns the call into an update of every field of both
            // records.
            string update = Json("Param ORID", created.ParamORID.RID, "Param Name dB", "Height", "Param Description", "height", "Param Units", "mm",
                "ORID", created.RevitParamORID.RID, "Param Shared Guid", "guid-h", "Param Name in Revit", "Rvt Height", "Delete", false);
            Ok<RevitParameter>(RevitParameter.ByJSONForRevit(Book, update), "Parameter");
            // Each class holds a single vertex at this point, so index 0 is the record just
            // updated.
            ODocument parameter = Db.Select().From("Parameters").ToList()[0], revit = Db.Select().From("RevitParameters").ToList()[0];
            Assert.Equal(new object[] { "Height", "mm", "Rvt Height", "guid-h" }, new[] { parameter["Name"], parameter["Units"], revit["Name"], revit["SharedGuid"] });
            // The update keeps the existing edge instead of adding a second one.
            Assert.Single(Db.Select().From("UsesModelParameter").ToList());

            // A Revit parameter that another cost parameter shares stays until the last one goes.
            RevitParameter depth = Parameter("Depth", "h", "m");
            // Parameter gave Depth the shared guid "guid-h", the guid the update put on Rvt
            // Height. The checks below show that Depth uses that same Revit record, so deleting
            // the Height pair leaves it in place together with Depth's edge.
            RevitParameter.ByJSONForRevit(Book, update.Replace("\"Delete\":false", "\"Delete\":true"));
            Assert.Equal("Rvt Height", Assert.Single(Db.Select().From("RevitParameters").ToList())["Name"]);
            Assert.Equal(depth.ParamORID, Assert.Single(Db.Select().From("UsesModelParameter").ToList())["out"]);
            // A delete needs only the two ORIDs and the flag. Once its last user is gone the Revit
            // record goes too, leaving all three classes empty.
            RevitParameter.ByJSONForRevit(Book, Json("Param ORID", depth.ParamORID.RID, "ORID", depth.RevitParamORID.RID, "Delete", true));
            Assert.Empty(Db.Select().From("Parameters").ToList());
            Assert.Empty(Db.Select().From("RevitParameters").ToList());
            Assert.Empty(Db.Select().From("UsesModelParameter").ToList());
        }

        /// <summary>
        /// Covers a calculation that names a parameter not in the book, then updates that change
        /// which parameters it uses.
        /// </summary>
        [Fact]
        public void CalculationByJSONLinksItsParametersAndKeepsTheEdgesInStepWithTheDefinition()
        {
            OpenBook();
            Parameter("Length", "Rvt Length", "m");
            Parameter("Width", "Rvt Width", "m");
            // Each associated name is tied to its first letter in the formula: "Length" to L,
            // "Height" to H.
            string Definition(params string[] names) => Json("ORID", "NEW", "Name", "Area", "Description", "wall area", "Formula", "L*B", "Parameters", "L,B",
                "Units", "m2", "Constants", new object[0], "CalculationParameters", names.Select(n => new { ParamInFormula = n.Substring(0, 1), AssociatedParam = n }));
            // Names of the Parameters vertices at the in end of every UsesParameter edge.
            string[] Linked() => Db.Query("SELECT EXPAND(in) FROM UsesParameter").Select(d => (string)d["Name"]).ToArray();

            // Height is not stored. The node reports it under "Error" but still returns the
            // calculation and links Length.
            var created = Calculation.ByJSON(Book, Definition("Length", "Height"));
            Assert.Equal(new[] { "Height is missing in database" }, (List<string>)created["Error"]);
            Assert.Equal(new[] { "Length" }, Linked());
            // The edge records which formula letter the parameter fills.
            Assert.Equal("L", Db.Select().From("UsesParameter").ToList()[0]["ParamInFormula"]);

            string orid = ((Calculation)created["Calculation"]).ORID.RID;
            // Putting the stored RID where "NEW" was makes this an update. The links become just
            // Width, so the Length edge is removed and the new formula is kept.
            Calculation updated = Ok<Calculation>(Calculation.ByJSON(Book, Definition("Width").Replace("NEW", orid).Replace("L*B", "B*L")), "Calculation");
            Assert.Equal(new[] { "Width" }, Linked());
            Assert.Equal("B*L", updated.Formula);
            // A missing parameter is reported on update as well as on create.
            Assert.Equal(new[] { "Height is missing in database" }, (List<string>)Calculation.ByJSON(Book, Definition("Width", "Height").Replace("NEW", orid))["Error"]);
        }

        /// <summary>
        /// Phases, disciplines and options follow one pattern: "NEW" with a name already stored
        /// returns null instead of a duplicate, and an ORID updates the stored record.
        /// </summary>
        [Fact]
        public void PhasesDisciplinesAndOptionsAreCreatedOnceByNameAndUpdatedByORID()
        {
            OpenBook();
            DesignPhase phase = Ok<DesignPhase>(DesignPhase.ByJSON(Book, Json("ORID", "NEW", "Name", "Design", "Description", "first")), "DesignPhase");
            // The second "Design" is refused, so the output key holds null.
            Assert.Null(DesignPhase.ByJSON(Book, Json("ORID", "NEW", "Name", "Design", "Description", "again"))["DesignPhase"]);
            Ok<DesignPhase>(DesignPhase.ByJSON(Book, Json("ORID", phase.ORID.RID, "Name", "Tender", "Description", "second")), "DesignPhase");
            // Only the renamed phase is listed, so the refused duplicate was never stored.
            Assert.Equal(new[] { "Tender:second" }, DesignPhase.ByDatabase(Book).Select(p => p.Name + ":" + p.Description));

            Discipline discipline = Ok<Discipline>(Discipline.ByJSON(Book, Json("ORID", "NEW", "Name", "Civil", "Description", "civil")), "Discipline");
            Assert.Null(Discipline.ByJSON(Book, Json("ORID", "NEW", "Name", "Civil", "Description", "again"))["Discipline"]);
            Ok<Discipline>(Discipline.ByJSON(Book, Json("ORID", discipline.ORID.RID, "Name", "HVAC", "Description", "air")), "Discipline");
            Assert.Equal(new[] { "HVAC:air" }, Discipline.ByDatabase(Book).Select(d => d.Name + ":" + d.Description));

            // Project options come back under the key "ModelOption".
            ProjectOption option = Ok<ProjectOption>(ProjectOption.ByJSON(Book, Json("ORID", "NEW", "Name", "Base", "Description", "base")), "ModelOption");
            Assert.Null(ProjectOption.ByJSON(Book, Json("ORID", "NEW", "Name", "Base", "Description", "again"))["ModelOption"]);
            // Changing only the description updates the record in place, and one ModelOptions
            // vertex remains.
            Ok<ProjectOption>(ProjectOption.ByJSON(Book, Json("ORID", option.ORID.RID, "Name", "Base", "Description", "variant")), "ModelOption");
            Assert.Equal("variant", Assert.Single(Db.Select().From("ModelOptions").ToList())["Description"]);
        }

        [Fact]
        public void IngredientByJSONLinksItsAggregationAndByBookGroupsItByMatchingParameterAndValue()
        {
            Cookbook();
            ORID ingredient = Db.Select().From("Ingredients").ToList()[0].ORID;
            // Cookbook created the ingredient with function Total and definition ByWidth, each
            // reached through its own edge.
            Assert.Equal(new[] { "Total" }, Db.Select("EXPAND(in)").From("AggregateUsing").Where("out").Equals(ingredient).ToList().Select(d => (string)d["Name"]));
            Assert.Equal(new[] { "ByWidth" }, Db.Select("EXPAND(in)").From("UnitedBy").Where("out").Equals(ingredient).ToList().Select(d => (string)d["Name"]));

            // ByBook keys ingredients first by the Revit name of the BI knot's matching parameter,
            // "Assembly Code" for Type Code, and then by the matching value W1.
            var byBook = Ingredient.ByBook(Book);
            Ingredient found = Assert.Single(byBook["Assembly Code"]["W1"]);
            // FullCode joins prefix, recipe code and index from IngredientJson: P, A.B and 3 give
            // P.A.B.3.
            Assert.Equal("P.A.B.3", found.FullCode);

            // Another function replaces the link to the first.
            Vertex("AggregateFunctions", "Name", "Number", "Description", "counts", "Formula", "count()");
            // Saving again by RID with another function name changes the AggregateUsing target.
            Ok<Ingredient>(Ingredient.ByJSON(Book, IngredientJson(ingredient.RID, "Number", "ByWidth")), "Ingredient");
            Assert.Equal(new[] { "Number" }, Db.Select("EXPAND(in)").From("AggregateUsing").Where("out").Equals(ingredient).ToList().Select(d => (string)d["Name"]));

            // An aggregate definition without a function keeps its UnitedBy edge; "-" drops an edge.
            Ok<Ingredient>(Ingredient.ByJSON(Book, IngredientJson(ingredient.RID, "-", "ByWidth")), "Ingredient");
            // No AggregateUsing edge is left anywhere in the store.
            Assert.Empty(Db.Select().From("AggregateUsing").ToList());
            // Traversing UnitedBy and then OnParameter from the ingredient still reaches Width, so
            // the definition link survives.
            Assert.Equal("Width", Db.Query("SELECT FROM (TRAVERSE out('UnitedBy', 'OnParameter') FROM " + ingredient + ") WHERE @class = Parameters")[0]["Name"]);
            // When the definition is also "-", the UnitedBy edge is removed.
            Ingredient.ByJSON(Book, IngredientJson(ingredient.RID, "-", "-"));
            Assert.Empty(Db.Select().From("UnitedBy").ToList());
        }

        [Fact]
        public void KnotsByJSONLinkBookIngredientParameterCalculationAndPhase()
        {
            Cookbook();
            ODocument biKnot = Db.Select().From("BIKnots").ToList()[0];
            // The Needs edge starts at the book vertex.
            Assert.Equal(Book.ORID, Db.Select().From("Needs").ToList()[0]["out"]);
            // NeedsWhat leads from the BI knot to the ingredient, and MatchingOn leads to the
            // matching parameter.
            Assert.Equal("Concrete wall", Db.Select("EXPAND(in)").From("NeedsWhat").Where("out").Equals(biKnot.ORID).ToList()[0]["Name"]);
            Assert.Equal("Type Code", Db.Select("EXPAND(in)").From("MatchingOn").Where("out").Equals(biKnot.ORID).ToList()[0]["Name"]);

            string icOrid = Db.Select().From("ICKnots").ToList()[0].ORID.RID;
            // Saving again with unchanged values returns the knot with its links loaded.
            ICKnot icKnot = Ok<ICKnot>(ICKnot.ByJSON(Book, Json("ORID", icOrid, "Ingredient", "P.A.B.3", "Calculation", "Area",
                "DesignPhase", "Design", "Discipline", "-", "ModelOption", "-")), "ICKnot");
            Assert.Equal("P.A.B.3", icKnot.Ingredient.FullCode);
            Assert.Equal("Area", icKnot.Calculation.Name);
            // Phases are keyed by name. Disciplines sent as "-" leave the dictionary null rather
            // than empty.
            Assert.Equal(new[] { "Design" }, icKnot.DesignPhases.Keys);
            Assert.Null(icKnot.Disciplines);
            // The update leaves a single CalculatedBy edge.
            Assert.Single(Db.Select().From("CalculatedBy").ToList());
        }

        [Fact]
        public void RecipeByJSONBuildsTheTemplateTreeAndMovesARecipeToTheRoot()
        {
            Cookbook();
            ExportTemplate template = ExportTemplate.ByName(Book, "Standard");
            // An unknown template name yields null, not an exception.
            Assert.Null(ExportTemplate.ByName(Book, "Unknown"));
            ODocument child = Db.Select().From("Recipes").Where("Code").Equals("A.B").ToList()[0];
            // Child edges run out of the parent A and into A.B.
            Assert.Equal("A", Db.Select("EXPAND(out)").From("Child").Where("in").Equals(child.ORID).ToList()[0]["Code"]);
            // Both recipes hang from the template through HasRecipe, although A.B was sent with
            // template "-".
            Assert.Equal(2, Db.Select().From("HasRecipe").Where("out").Equals(template.ORID).ToList().Count);
            // A second recipe coded A is refused with an error, and the stored A keeps its name
            // Walls.
            Assert.Equal(new[] { "Recipe A already in database!" }, (List<string>)Recipe.ByJSON(Book, RecipeJson("NEW", "-", "Standard", "Floors", "A"))["Errors"]);
            Assert.Equal("Walls", Db.Select().From("Recipes").Where("Code").Equals("A").ToList()[0]["Name"]);

            // Sending A.B again by ORID with link "-" moves it to the root, which removes its
            // Child edge.
            Recipe moved = Ok<Recipe>(Recipe.ByJSON(Book, RecipeJson(child.ORID.RID, "-", "Standard", "Concrete walls", "A.B")), "Recipes");
            Assert.Empty(Db.Select().From("Child").ToList());
            // AddRecipe acts on the in-memory template loaded before the move. The test expects
            // StartingRecipes to then hold just that same object.
            template.AddRecipe(moved);
            Assert.Same(moved, Assert.Single(template.StartingRecipes));
        }

        [Fact]
        public void ParameterDictionariesCollectTheMatchingCalculationAndAggregateParameters()
        {
            Cookbook();
            // A parameter without a Revit parameter is left out wherever it is reached.
            ORID loose = Vertex("Parameters", "Name", "Loose", "Description", "no Revit parameter").ORID;
            // Loose is reached from a BI knot, a calculation and an aggregate definition, yet it
            // shows up in none of the dictionaries below because it has no Revit parameter.
            Edge("MatchingOn", Db.Select().From("BIKnots").ToList()[0].ORID, loose);
            Edge("UsesParameter", Db.Select().From("Calculations").ToList()[0].ORID, loose);
            Edge("OnParameter", Db.Select().From("AggregateDefinitions").ToList()[0].ORID, loose);
            // Keys are Revit names, so Type Code appears as Assembly Code.
            Assert.Equal(new[] { "Assembly Code" }, RevitParameter.MachingParametersByBook(Book).Keys);
            Ingredient ingredient = Ingredient.ByBook(Book)["Assembly Code"]["W1"][0];
            // The ingredient yields Length and Width, the parameters of calculation Area. The keys
            // are sorted because their order is not what is tested.
            Assert.Equal(new[] { "Rvt Length", "Rvt Width" }, RevitParameter.ByIngredient(ingredient, null, null).Keys.OrderBy(k => k));
            Assert.Equal(new[] { "Rvt Length", "Rvt Width" }, RevitParameter.ByBook(Book)["Assembly Code"]["W1"].Keys.OrderBy(k => k));
            // Only the aggregate definition's parameter, Width, is returned.
            Assert.Equal(new[] { "Rvt Width" }, RevitParameter.AggregateParamtersByBook(Book, null, null).Keys);

            // A book whose only parameter is its default recipe parameter.
            Db.Empty();
            OpenBook();
            // A fresh book whose only parameter is its default recipe parameter still yields that
            // parameter as a matching parameter.
            Edge("DefaultRecipeParameter", Book.ORID, Parameter("Type Code", "Assembly Code", "-").ParamORID);
            // The book is opened again after the edge exists, as Cookbook also does.
            Assert.Equal(new[] { "Assembly Code" }, RevitParameter.MachingParametersByBook(OpenBook()).Keys);
            Db.Empty();
            OpenBook();
            // A default recipe parameter without a Revit parameter gives an empty dictionary.
            Edge("DefaultRecipeParameter", Book.ORID, Vertex("Parameters", "Name", "Loose").ORID);
            Assert.Empty(RevitParameter.MachingParametersByBook(OpenBook()));
        }

        [Fact]
        public void AggregateDefinitionNextFollowsTheChainAndLoadsEachParameter()
        {
            Cookbook();
            ODocument first = Db.Select().From("AggregateDefinitions").ToList()[0];
            // A second definition with its own parameter, Length, which is chained after ByWidth
            // through NextUnitedBy.
            ODocument second = Vertex("AggregateDefinitions", "Name", "ByLength", "Description", "then by length",
                "AggregateAuto", true, "AggregateOnEstimateCode", false, "MatchingValue", "x");
            Edge("OnParameter", second.ORID, Length.ParamORID);
            Edge("NextUnitedBy", first.ORID, second.ORID);
            ORID ingredient = Db.Select().From("Ingredients").ToList()[0].ORID;

            // Saving the ingredient again returns it with ByWidth loaded.
            AggregateDefinition definition = Ok<Ingredient>(Ingredient.ByJSON(Book, IngredientJson(ingredient.RID, "Total", "ByWidth")), "Ingredient").AggregateDefinition;
            Assert.Equal("Rvt Width", definition.Parameter.NameInRevit);
            // Next follows NextUnitedBy and loads each field, including the parameter's Revit
            // name. The last definition in the chain returns null.
            AggregateDefinition next = definition.Next();
            Assert.Equal(new object[] { "ByLength", "Rvt Length", true, "x" }, new object[] { next.Name, next.Parameter.NameInRevit, next.AggregateAuto, next.MatchingValue });
            Assert.Null(next.Next());
        }

        [Fact]
        public void AnICKnotFitsABIKnotThatSharesItsPhase()
        {
            Cookbook();
            // A BI knot of no ingredient, so that it reaches no IC knot and only its own phase.
            ORID knot = ((BIKnot)BIKnot.ByJSON(Book, Json("ORID", "NEW", "Ingredient", "P.X.Y.9", "MatchingParameter", "Type Code", "MatchingValue", "W5"))["BIKnot"]).ORID;
            // ByJSON still returns the knot even though P.X.Y.9 is missing, so it is read without
            // Ok. The knot is then given the phase Tender only.
            Edge("NeedsWhen", knot, Ok<DesignPhase>(DesignPhase.ByJSON(Book, Json("ORID", "NEW", "Name", "Tender", "Description", "tender")), "DesignPhase").ORID);
            // This is the cookbook's IC knot, whose phase is Design.
            ICKnot icKnot = new ICKnot(Book, Db.Select().From("ICKnots").ToList()[0], null);
            // Each call reloads the BI knot so that phase edges added since then are read.
            BIKnot Loaded() => new BIKnot(Book, Db.Select().From("BIKnots").Where("@rid").Equals(knot).ToList()[0], false);
            Assert.False(icKnot.FitsTrigger(Loaded()));
            Edge("NeedsWhen", knot, Db.Select().From("DesignPhases").Where("Name").Equals("Design").ToList()[0].ORID);
            // Once Design is linked as well, the two knots share a phase and the IC knot fits.
            Assert.True(icKnot.FitsTrigger(Loaded()));
        }

        [Fact]
        public void QueryBuildersJoinEveryPartTheyAreGiven()
        {
            Cookbook();
            ORID calculation = Db.Select().From("Calculations").ToList()[0].ORID;
            // The Area calculation's two parameters, each reached through its UsesParameter edge.
            Assert.Equal(2, Db.Query(new OTraverse(calculation).Out("UsesParameter").OutE("UsesParameter").WhereClass("Parameters").ToString()).Count);
            // Keys map to query fragments, and b's fragment is empty.
            var parts = new TraverseCompiler { { "a", "x" }, { "b", "" }, { "c", "y" } };
            // OrderedValue joins the values of the named keys in the given order, separated by
            // spaces, and skips empty ones: x, (empty), y give "x y".
            Assert.Equal("x y", parts.OrderedValue("a", "b", "c"));
        }

        [Fact]
        public void DictionaryFromHeadersMapsEachHeaderToItsColumn()
        {
            // A null header gets no entry, but the columns after it keep their real index, so Area
            // stays at 2.
            var map = DictionaryHelper.DictionaryFromHeaders(new List<string> { "Name", null, "Area" });
            Assert.Equal(new Dictionary<string, int> { { "Name", 0 }, { "Area", 2 } }, map);
        }

        [Fact]
        public void HarmlessMistakesComeBackAsTheNodesOwnMessages()
        {
            // With no book, RevitParameter reports a single string under "Error" while Ingredient
            // reports a list under "Errors"; the key and shape differ by node.
            Assert.Equal("Book is null", RevitParameter.ByJSONForRevit(null, "{}")["Error"]);
            Assert.Equal(new[] { "Book is null" }, (List<string>)Ingredient.ByJSON(null, "{}")["Errors"]);
            Cookbook();
            // Null JSON is reported as "JSON is null" by some nodes and "JSON empty" by others.
            Assert.Equal("JSON is null", RevitParameter.ByJSONForRevit(Book, null)["Error"]);
            Assert.Equal("JSON is null", Calculation.ByJSON(Book, null)["Error"]);
            Assert.Equal(new[] { "JSON empty" }, (List<string>)BIKnot.ByJSON(Book, null)["Errors"]);
            Assert.Equal(new[] { "JSON empty" }, (List<string>)Recipe.ByJSON(Book, null)["Errors"]);

            // Every missing reference is collected, not only the first one.
            var knot = BIKnot.ByJSON(Book, Json("ORID", "NEW", "Ingredient", "P.X.Y.9", "MatchingParameter", "Colour", "MatchingValue", "W2"));
            Assert.Equal(new[] { "Missing Ingredient in database. P.X.Y.9 should be available!", "Missing Matching Parameter in database. Colour should be available!" },
                (List<string>)knot["Errors"]);
            // An ingredient code of fewer than four parts names no ingredient.
            Assert.Equal(new[] { "Missing Ingredient in database. P.A should be available!" },
                (List<string>)BIKnot.ByJSON(Book, Json("ORID", "NEW", "Ingredient", "P.A", "MatchingParameter", "Type Code", "MatchingValue", "W3"))["Errors"]);
            // The IC knot node refuses the short code with the same message.
            Assert.Equal("Missing Ingredient in database. P.A should be available!",
                ((List<string>)ICKnot.ByJSON(Book, Json("ORID", "NEW", "Ingredient", "P.A", "Calculation", "Area", "DesignPhase", "-", "Discipline", "-", "ModelOption", "-"))["Errors"]).Single());
            // An ORID that is not found is recreated, and that is reported alongside the missing
            // calculation and phase. The stored ingredient and the "-" fields add no message.
            var icKnot = ICKnot.ByJSON(Book, Json("ORID", "#99:9", "Ingredient", "P.A.B.3", "Calculation", "Volume", "DesignPhase", "Draft", "Discipline", "-", "ModelOption", "-"));
            Assert.Equal(new[] { "Missing ICKnot in database. #99:9 should be available!, recreated", "Missing calculation in database. Volume should be available!",
                "Missing designphase in database. Draft should be available!" }, (List<string>)icKnot["Errors"]);

            // A cookbook removed from the database takes no new knots.
            Db.Delete.Vertex("BIMCookBooks").Where("Name").Equals(BookName).Run();
            // The held Book object still carries the deleted vertex's ORID, so linking the new
            // knot to it fails with a message starting "Cannot create edge Needs".
            Assert.StartsWith("Cannot create edge Needs", ((List<string>)BIKnot.ByJSON(Book, Json("ORID", "NEW", "Ingredient", "P.A.B.3", "MatchingParameter", "-", "MatchingValue", "W4"))["Errors"]).Single());
        }
    }
}
