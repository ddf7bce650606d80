/*
 * Tests how Revit model versions are recorded, how their elements are matched to BI knots and
 * stored as processed knots, objects and Length/Width parameters, and how post-processing turns
 * these into ingredient quantities and a Meetstaat spreadsheet. Each test first calls Cookbook
 * from the Admin base class to fill the book, sometimes adds SecondKnot, then builds versions with
 * NewVersion or Process. PostProcess must run after Process, because only then are quantities and
 * totals stored. Expected quantities are element areas, Length times Width, traced from the House
 * tuples.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using OfficeOpenXml;
using Orient.Client;
using Xunit;

namespace BIMBook.Tests
{
    public class ModelTests : Admin
    {
        /// <summary>
        /// Lower-case form passed on every NewVersion call; the first test checks that a braced,
        /// upper-case spelling is listed apart from it.
        /// </summary>
        private const string FileGuid = "6f9619ff-8b86-d011-b42d-00c04fc964ff";
        private static readonly DateTime Monday = new DateTime(2026, 12, 7, 9, 0, 0);
        // Areas L*B: e1 6 and e2 12 on Type Code W1, e3 5 on W2.
        private static readonly (string Id, string Code, string L, string B)[] House = { ("e1", "W1", "2", "3"), ("e2", "W1", "4", "3"), ("e3", "W2", "1", "5") };

        /// <summary>A second BI knot, on W2, for the same ingredient.</summary>
        private void SecondKnot()
        {
            Ok<BIKnot>(BIKnot.ByJSON(Book, Json("ORID", "NEW", "Ingredient", "P.A.B.3", "MatchingParameter", "Type Code", "MatchingValue", "W2")), "BIKnot");
        }

        /// <summary>
        /// Convenience overload for tests that only need the version and not its model.
        /// </summary>
        private ModelVersion NewVersion(DateTime pushed, string phase = "Design")
        {
            return NewVersion(pushed, out _, phase);
        }

        private ModelVersion NewVersion(DateTime pushed, out ProcessedModel model, string phase = "Design")
        {
            // Reuses the phase with this name if the book already has one, so repeated calls in
            // one test share a single DesignPhase; a new name such as "Tender" creates a phase.
            DesignPhase designPhase = DesignPhase.ByDatabase(Book).FirstOrDefault(p => p.Name == phase)
                ?? Ok<DesignPhase>(DesignPhase.ByJSON(Book, Json("ORID", "NEW", "Name", phase, "Description", phase)), "DesignPhase");
            // Every call passes the same FileGuid and a fresh random version string, so repeated
            // calls add versions to one model instead of creating new models; the first test
            // checks this.
            var output = ProcessedModel.ByRevitModel(Book, FileGuid, "bim360://house", "House.rvt", "RVT", Guid.NewGuid().ToString(),
                pushed, designPhase, null, null);
            // ByRevitModel returns a keyed output; only the "ProcessedModel" and "Version" entries
            // are read here.
            model = (ProcessedModel)output["ProcessedModel"];
            return (ModelVersion)output["Version"];
        }

        /// <summary>
        /// Records a new version of the model and processes its elements through the nodes as a graph
        /// would: one processed knot per BI knot, its objects and their Length and Width values.
        /// </summary>
        private ProcessedModel Process(DateTime pushed, params (string Id, string Code, string L, string B)[] elements)
        {
            ModelVersion version = NewVersion(pushed, out ProcessedModel model);
            // Elements are handled per Type Code so that every element of a code is attached to
            // the same list of processed knots.
            foreach (var group in elements.GroupBy(e => e.Code))
            {
                var knots = new List<ProcessedKnot>();
                // Knots are looked up by "Assembly Code"; a code with no matching knot leaves the
                // knots list empty for its elements.
                foreach (BIKnot knot in BIKnot.ByMatchingParamAndValue(version, "Assembly Code", group.Key))
                {
                    ProcessedKnot processed = ProcessedKnot.ByVersionAndBIKnot(version, knot);
                    // Stores the knot together with its processed ingredient, which
                    // ProcessedIngredient.ByVersionAndIngredient returns again on later calls in
                    // the same version, so knots of one ingredient share it.
                    processed.Store(version, ProcessedIngredient.ByVersionAndIngredient(version, knot.Ingredient));
                    knots.Add(processed);
                }
                foreach (var element in group)
                {
                    // Both parameters are stored in metres, so the L*B calculation yields square
                    // metres; House[0] gives 2 × 3 = 6.
                    ProcessedObject processedObject = ProcessedObject.ByProcessedKnot(knots, element.Id);
                    ProcessedParameter.ByRevitParam(processedObject, Length, element.L, "m");
                    ProcessedParameter.ByRevitParam(processedObject, Width, element.B, "m");
                }
            }
            return model;
        }

        /// <summary>
        /// Formats groups as "key=value" joined by "|", for example "All=18" or "3=6|5=10", so
        /// whole group sets compare as one string.
        /// </summary>
        private static string Groups(IEnumerable<AggregatedGroup> groups)
        {
            return string.Join("|", groups.Select(g => g.AggregateValue + "=" + g.Value));
        }

        [Fact]
        public void ByRevitModelRecordsEachVersionAndUnfinishedByBookListsTheModelUntilPostProcess()
        {
            Cookbook();
            ProcessedModel model = Process(Monday, House[0]);
            // Before PostProcess the model counts as unfinished, so it is the only entry
            // UnfinishedByBook returns.
            Assert.Equal(model.ORID, ProcessedModel.UnfinishedByBook(Book).Single().ORID);
            Assert.Equal(Guid.Parse(FileGuid), model.FileGuid);
            Assert.Equal("House.rvt", model.CadFile);
            ModelVersion first = ModelVersion.Latest(model);
            // The first version of a new model is numbered 0.0.
            Assert.Equal((0, 0), (first.Major, first.Minor));
            Assert.Equal("Design", first.DesignPhase.Name);

            ProcessedModel.PostProcess(model);
            Assert.Empty(ProcessedModel.UnfinishedByBook(Book));

            // A newer version of the finished model raises the minor number to 1, keeps one
            // ProcessedModels record, and makes the model unfinished again.
            NewVersion(Monday.AddDays(1));
            Assert.Equal(1, ModelVersion.Latest(model).Minor);
            Assert.Single(Db.Select().From("ProcessedModels").ToList());
            Assert.Equal(FileGuid, ProcessedModel.UnfinishedByBook(Book).Single().FileGuid.ToString());

            // A FileGuid stored in braces and upper case, with two open versions, is listed once;
            // another book's open model is not listed.
            for (int i = 0; i < 2; i++)
                ProcessedModel.ByRevitModel(Book, "{" + FileGuid.ToUpper() + "}", "bim360://shed", "Shed.rvt", "RVT", Guid.NewGuid().ToString(), Monday, null, null, null);
            ProcessedModel.ByRevitModel(OpenBook("Other Cookbook"), Guid.NewGuid().ToString(), "bim360://barn", "Barn.rvt", "RVT", Guid.NewGuid().ToString(), Monday, null, null, null);
            // Reopening the book without a name is expected to list both open models of this book
            // but not the one in "Other Cookbook".
            Assert.Equal(new[] { "House.rvt", "Shed.rvt" }, ProcessedModel.UnfinishedByBook(OpenBook()).Select(m => m.CadFile).OrderBy(f => f));
        }

        [Fact]
        public void ByMatchingParamAndValueFindsTheKnotsThatFitTheVersion()
        {
            Cookbook();
            SecondKnot();
            ModelVersion design = NewVersion(Monday);
            // Only the knot from Cookbook matches W1; SecondKnot's W2 knot is not returned.
            BIKnot knot = Assert.Single(BIKnot.ByMatchingParamAndValue(design, "Assembly Code", "W1"));
            Assert.Equal("P.A.B.3", knot.Ingredient.FullCode);
            Assert.Empty(BIKnot.ByMatchingParamAndValue(design, "Assembly Code", "W9"));
            // The same value under another parameter name finds nothing, so matching depends on
            // both name and value.
            Assert.Empty(BIKnot.ByMatchingParamAndValue(design, "Rvt Width", "W1"));

            Assert.NotNull(ProcessedKnot.ByVersionAndBIKnot(design, knot));
            // A version in a new "Tender" phase yields no processed knot for this knot, although
            // the Design version did.
            Assert.Null(ProcessedKnot.ByVersionAndBIKnot(NewVersion(Monday.AddDays(1), "Tender"), knot));
        }

        [Fact]
        public void ProcessedKnotsObjectsAndParametersAreStoredAndFoundAgain()
        {
            Cookbook();
            ModelVersion version = NewVersion(Monday);
            BIKnot knot = BIKnot.ByMatchingParamAndValue(version, "Assembly Code", "W1")[0];
            ProcessedIngredient ingredient = ProcessedIngredient.ByVersionAndIngredient(version, knot.Ingredient);
            // Asking twice for the same version and ingredient returns the same record, not a
            // second one.
            Assert.Equal(ingredient.ORID, ProcessedIngredient.ByVersionAndIngredient(version, knot.Ingredient).ORID);

            ProcessedKnot processed = ProcessedKnot.ByVersionAndBIKnot(version, knot);
            // Stored without an ingredient, so the edge checked below can only come from
            // CreateIngredientEdge.
            processed.Store(version, null);
            ProcessedKnot.CreateIngredientEdge(processed, ingredient);
            Assert.Equal(ingredient.ORID, Db.Select("EXPAND(in)").From("AssociatedIngredient").Where("out").Equals(processed.ORID).ToList().Single().ORID);
            ODocument stored = Db.Select().From("ProcessedKnots").ToList().Single();
            // A knot stored before any processing holds the literal "empty" as its Results.
            Assert.Equal(new object[] { "P.A.B.3", "W1", "empty", version.ORID }, new[] { stored["Key"], stored["MatchingValue"], stored["Results"], stored["Version"] });

            ProcessedObject element = ProcessedObject.ByProcessedKnot(new List<ProcessedKnot> { processed }, "e1");
            // ByProcessedKnot returns the existing object for an id already stored on the knot
            // rather than adding a duplicate.
            Assert.Equal(element.ORID, ProcessedObject.ByProcessedKnot(new List<ProcessedKnot> { processed }, "e1").ORID);
            Assert.Equal("e1", ProcessedObject.ByRevitGuidAndKot(processed, "e1").ObjectId);
            Assert.Null(ProcessedObject.ByRevitGuidAndKot(processed, "e2"));
            // With no parameters stored, ByProcessedObject returns an error naming the object's
            // RID instead of a list.
            Assert.Equal(new[] { $"{element.ORID.RID} has no processed parameters in database" }, (List<string>)ProcessedParameter.ByProcessedObject(element)["Errors"]);

            ProcessedParameter.ByRevitParam(element, Length, "2.5", "m");
            // The stored calculation L*B finds its parameters through its edges, and gives no
            // result for an object without a Width.
            var area = new Calculation(Book, Db.Select().From("Calculations").ToList()[0]);
            // Builds a new ProcessedKnot from the stored document on each call, so the parameters
            // added after this line are visible to the calculation.
            ProcessedObject Loaded() => new ProcessedKnot(Book, stored, false, true).ObjectGroups["All"].Objects[0];
            Assert.Null(area.Calculate(Loaded()));
            ProcessedParameter.ByRevitParam(element, Width, "2", "m");
            var parameters = Ok<List<ProcessedParameter>>(ProcessedParameter.ByProcessedObject(element), "ProcessedParameters");
            Assert.Equal(("Length", "2.5", "guid-Rvt Length"), (parameters[0].Name, parameters[0].Value, parameters[0].SharedGuid));
            // With Length 2.5 and Width 2 the area is 2.5 × 2 = 5.
            Assert.Equal("5", area.Calculate(Loaded()));
        }

        [Fact]
        public void PostProcessStoresTheQuantitiesComputedFromTheParameterValues()
        {
            Cookbook();
            ProcessedModel model = Process(Monday, House[0], House[1]);
            var output = ProcessedModel.PostProcess(model);
            ProcessedIngredient ingredient = Ok<List<ProcessedIngredient>>(output, "ProcessedIngredients").Single();
            // House[0] and House[1] both fall on the W1 knot: 6 + 12 = 18 in the single "All"
            // group.
            Assert.Equal("All=18", Groups(ingredient.Groups));

            ODocument stored = Db.Select().From("ProcessedIngredients").ToList().Single();
            // With sum(), Count stays 0; the count() case of the theory below stores a non-zero
            // Count.
            Assert.Equal(new object[] { "18", 0, "m2" }, new[] { stored["Value"], stored["Count"], stored["Units"] });
            Assert.Equal("18", (string)JObject.Parse((string)Db.Select().From("ProcessedKnots").ToList().Single()["Results"])["All"]["Value"]);
            // Post-processing marks the model's latest version as fully processed.
            Assert.Equal(ModelVersion.Latest(model).ORID, Db.Select().From("VersionKnots").Where("IsFullyProcessed").Equals(true).ToList().Single().ORID);

            // Calculating a loaded ingredient again merges each knot's groups once.
            var loaded = new ProcessedIngredient(Book, stored, false, false);
            // Calculating again must not add each knot's groups a second time, which would give
            // 36.
            loaded.Calculate();
            Assert.Equal("All=18", Groups(loaded.Groups));
        }

        /// <summary>
        /// Every case processes the full House: the W1 knot holds areas 6 and 12, the W2 knot holds
        /// 5; auto groups use keys that match the elements' Width values 3 and 5, and onCode groups
        /// are keyed by the ingredient code A.B.
        /// </summary>
        [Theory]
        [InlineData("sum()", false, false, "All=18|All=5", "All=23", "23", 0)]
        [InlineData("count()", false, false, "All=18|All=5", "All=23", "23", 23)]
        [InlineData("avg()", false, false, "All=9|All=5", "All=7.666666666666667", "7.666666666666667", 3)]
        [InlineData("countunityvalue()", false, false, "All=2 x 12|All=1 x 5", "All=3 x 5", "3 x 5", 3)]
        [InlineData("firstOf()", false, false, "All=6|All=5", "All=6", "6", 0)]
        [InlineData(null, false, false, "All=6|All=5", "All=6", "0", 0)]
        [InlineData("sum()", true, false, "3=18|5=5", "3=18|5=5", "23", 0)]
        [InlineData("sum()", false, true, "A.B=18|A.B=5", "A.B=23", "23", 0)]
        public void PostProcessAggregatesByTheIngredientsFunctionAndDefinition(string formula, bool auto, bool onCode, string knots, string groups, string value, int count)
        {
            Cookbook(formula, auto, onCode);
            SecondKnot();
            // Both knots' results go to one ingredient, because SecondKnot uses the same
            // ingredient P.A.B.3.
            var output = ProcessedModel.PostProcess(Process(Monday, House));

            Assert.Equal(knots, string.Join("|", Db.Select().From("ProcessedKnots").ToList()
                .Select(k => Groups(JObject.Parse((string)k["Results"]).Properties().Select(p => p.Value.ToObject<AggregatedGroup>())))));
            Assert.Equal(groups, Groups(Ok<List<ProcessedIngredient>>(output, "ProcessedIngredients").Single().Groups));
            ODocument stored = Db.Select().From("ProcessedIngredients").ToList().Single();
            // In the avg() case the ingredient value is 23 / 3 over three objects, not the mean of
            // the knot values 9 and 5, which would be 7.
            Assert.Equal(new object[] { value, count }, new[] { stored["Value"], stored["Count"] });
        }

        [Theory]
        [InlineData(false, "All=8.666666666666666")]
        [InlineData(true, "3=6|5=10")]
        public void AvgWeighsEachGroupByTheNumberOfItsObjects(bool auto, string groups)
        {
            Cookbook("avg()", auto);
            SecondKnot();
            // Areas 6 on W1, and 5 and 15 on W2: their mean is 26 / 3.
            var output = ProcessedModel.PostProcess(Process(Monday, House[0], House[2], ("e4", "W2", "3", "5")));
            Assert.Equal(groups, Groups(Ok<List<ProcessedIngredient>>(output, "ProcessedIngredients").Single().Groups));
            // The stored value weighs each group by its objects: (6 × 1 + 10 × 2) / 3 = 26 / 3,
            // compared to 9 decimal places.
            Assert.Equal(26 / 3.0, double.Parse((string)Db.Select().From("ProcessedIngredients").ToList().Single()["Value"]), 9);
        }

        [Fact]
        public void ExportMeetstaatListsTheLatestVersionsQuantitiesOnceUnderTheirRecipe()
        {
            Cookbook("sum()", true);
            SecondKnot();
            // A second starting recipe whose wildcard also fits the ingredient's code A.B.
            Ok<Recipe>(Recipe.ByJSON(Book, RecipeJson("NEW", "-", "Standard", "All walls", "A.")), "Recipes");
            // Recipes with codes longer than the ingredient's: the first starting recipe, and a child of A.B.
            Ok<Recipe>(Recipe.ByJSON(Book, RecipeJson("NEW", "-", "Standard", "Site works", "0.10.20")), "Recipes");
            Ok<Recipe>(Recipe.ByJSON(Book, RecipeJson("NEW", "A.B", "-", "Thick walls", "A.B.C")), "Recipes");
            // The first version's W1 sum of 18 and W2 sum of 5 must not appear in the export.
            ProcessedModel.PostProcess(Process(Monday, House));
            // The latest version has only e1 (2 × 3 = 6, Width 3) and e3 now 3 × 5 = 15 (Width 5),
            // so auto grouping gives two quantities.
            ProcessedModel model = Process(Monday.AddDays(1), ("e1", "W1", "2", "3"), ("e3", "W2", "3", "5"));
            ProcessedModel.PostProcess(model);

            string folder = Directory.CreateTempSubdirectory().FullName;
            // Exports the model's latest version using the "Standard" template; the workbook is
            // read from the folder it writes to.
            ProcessedModel.ExportMeetstaat(model, ExportTemplate.ByName(Book, "Standard"), folder);
            using (var package = new ExcelPackage(new FileInfo(Path.Combine(folder, "Meetstaat.xlsx"))))
            {
                var cells = package.Workbook.Worksheets["Meetstaat"].Cells;
                // Quantity rows are those marked "+" in column 3; columns 6, 7, 9 and 10 hold
                // code, description, unit and quantity.
                var rows = Enumerable.Range(1, 40).Where(r => (cells[r, 3].Value as string) == "+")
                    .Select(r => string.Join(";", cells[r, 6].Value, cells[r, 7].Value, cells[r, 9].Value, cells[r, 10].Value));
                // Each quantity appears once even though two recipes match A.B, and the child
                // recipe A.B.C receives none.
                Assert.Equal(new[] { "A.B;Concrete wall;m2;6", "A.B;Concrete wall;m2;15" }, rows);
                // Rows 4 and 6 hold recipe headings, so "Site works" comes before "Walls".
                Assert.Equal(new object[] { "Site works", "Walls" }, new[] { cells[4, 7].Value, cells[6, 7].Value });
            }
        }
    }
}
