/*
 * Manages processed models, records keyed by a file guid and linked from a book, together with
 * their versions and the post-processing and export built on them. ByRevitModel finds or creates
 * the model and adds a new version numbered from the latest one. UnfinishedByBook collects models
 * that still have versions with IsFullyProcessed false, and PostProcess sets that flag for a
 * model's latest version after recalculating its knots and ingredients. ExportMeetstaat loads a
 * template's root recipes, places the latest version's ingredients under matching recipes, and
 * writes an Excel sheet with rows for recipes and for aggregated ingredient groups.
 */
using Autodesk.DesignScript.Runtime;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Orient.Client;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace BIMBook
{
    public class ProcessedModel : baseItem
    {
        public Guid FileGuid
        {
            get
            {
                // Guid.Parse throws a FormatException when the stored text is not a guid.
                return Guid.Parse(this._vertex["FileGuid"].ToString());
            }
        }
        public String CadFile
        {
            get
            {
                return this._vertex["CADFile"].ToString();
            }
        }
        
        [IsVisibleInDynamoLibrary(false)]
        internal ProcessedModel(Book Owner, ODocument Vertex):base(Owner,Vertex)
        {
                
        }

        /// <summary>
        /// With a null owner nothing is written and the model has no vertex. Otherwise the new
        /// vertex is linked from the book by HasProcessedModel, the edge that ByRevitModel and
        /// UnfinishedByBook traverse to find it.
        /// </summary>
        [IsVisibleInDynamoLibrary(false)]
        internal ProcessedModel(Book Owner, String BIM360Link, string ModelFile, String FileGuid , String ModelType):base(Owner)
        {
            this._vertex = null;
            if(Owner != null)
            {
                this._vertex = Owner.Database.Create.Vertex("ProcessedModels")
                               .Set("BIM360Link", BIM360Link)
                               .Set("CADFile", ModelFile)
                               .Set("FileGuid", FileGuid)
                               .Set("Type", ModelType)
                               .Run();
                Owner.Database.Create.Edge("HasProcessedModel")
                            .From(Owner.ORID)
							.To(this._vertex.ORID)
							.Run();
            }
        }
        [MultiReturn("ProcessedModel",  "Version")]
        public static Dictionary<String, Object> ByRevitModel(Book Book,String FileGuid, String BIM360Link, String ModelFileName, String ModelType, String VersionGuid, DateTime VersionTime ,DesignPhase DesignPhase , Discipline Discipline , ProjectOption ModelOption)
        {
            if (Book == null)
            {
                throw new System.InvalidOperationException("Book is null");
            }
            // Finds the model by FileGuid among this book's models only, so a model with the same
            // guid under another book is not matched.
            String sql = new OTraverse(Book.ORID)
                .Out("HasProcessedModel")
                .ToString();
            sql = new OSqlSelect()
                .Select()
                .From("(" + sql + ")")
                .Where("FileGuid")
                .Equals(FileGuid).ToString();
            List<ODocument> processedModels = Book.Database.Query(sql);
            ProcessedModel model = null;
            ModelVersion newVersion = null;
            // A first push gets a new model record and version 0.0.
            if (processedModels.Count == 0)
            {
                model = new ProcessedModel(Book, BIM360Link, ModelFileName, FileGuid, ModelType);
                newVersion = new ModelVersion(model, 0, 0, VersionGuid, VersionTime, DesignPhase, Discipline, ModelOption);
			}
			else
            {
                // With several matching records only the first one is used.
                model = new ProcessedModel(Book, processedModels[0]);
                ModelVersion LatestVersion = ModelVersion.Latest(model);
                // The major number is kept and the minor goes up by one, so a latest version 2.3
                // gives 2.4; in the default unchecked context a minor of 32767 wraps to -32768. A
                // model that exists but has no version yet starts at 0.0.
                if(LatestVersion != null)
                    newVersion = new ModelVersion(model, LatestVersion.Major,(short)(LatestVersion.Minor + 1), VersionGuid, VersionTime, DesignPhase, Discipline, ModelOption);
                else
                    newVersion = new ModelVersion(model, 0, 0, VersionGuid, VersionTime, DesignPhase, Discipline, ModelOption);
            }
			// ProcessedModel is the found or new model, and Version is the version just written.
			return new Dictionary<string, object>() { { "ProcessedModel", model }, { "Version", newVersion } };
		}
		public static List<ProcessedModel> UnfinishedByBook ( Book Book)
        {
            // Only the versions of the book's own models are scanned.
            String sql = new OTraverse(Book.ORID)
                .Out("HasProcessedModel", "Version")
                .WhereClass("VersionKnots")
                .ToString();
            // Keeps only the versions still waiting for PostProcess, which is what sets
            // IsFullyProcessed to true.
            List<ODocument> vertices = Book.Database.Select()
                                                    .From("(" + sql + ")")
                                                    .Where("IsFullyProcessed")
                                                    .Equals(false)
                                                    .ToList();
            List<ProcessedModel> models = new List<ProcessedModel>();
            Dictionary<String, ProcessedModel> dicModels = new Dictionary<string, ProcessedModel>();
            foreach (ODocument versionDoc in vertices)
            {
                // Walks back from the version along its incoming Version edge to the owning model.
                String query = new OTraverse(versionDoc.ORID)
                        .In("Version")
                        .WhereClass("ProcessedModels")
                        .ToString();
                List<ODocument> modelDocs = Book.Database.Query(query);
                //this should be just one, but lets make sure.
                if(modelDocs.Count > 0)
                {
                    ProcessedModel model = null;
                    // Deduplicates by FileGuid, so a model with several unfinished versions is
                    // returned once, in the order its first unfinished version was met.
                    if (!dicModels.ContainsKey( modelDocs[0]["FileGuid"].ToString()))
                    {
                        model = new ProcessedModel(Book, modelDocs[0]);
                        dicModels.Add(modelDocs[0]["FileGuid"].ToString(), model);
                        models.Add(model);
                    }
                }
            }
            return models;
        }
        /// <summary>
        /// Recalculates every knot of the latest version, then each ingredient over all its knots,
        /// and marks the version as fully processed.
        /// </summary>
        [MultiReturn("ProcessedIngredients", "Errors")]
        public static Dictionary<String, Object> PostProcess(ProcessedModel Model)
        {
            // Problems are collected as messages rather than thrown, and a null model returns two
            // empty lists.
            List<String> Errors = new List<String>();
            Dictionary<String,ProcessedIngredient> ProIngredients = new Dictionary<string, ProcessedIngredient>();
            if (Model != null)
            {
                ModelVersion LatestVer = ModelVersion.Latest(Model);
                // Loads the ProcessedKnots records whose Version field points at the latest
                // version; knots of older versions are left alone.
                List<ODocument> knots = Model.Owner.Database.Select()
                                              .From("ProcessedKnots")
                                              .Where("Version")
                                              .Equals(LatestVer.ORID).ToList();
                // An empty version is reported here but is still marked fully processed further
                // down.
                if (knots == null || knots.Count == 0)
                {
                    Errors.Add("ProcessedModel contains no ingredient knots on objects.");
                }
                foreach (ODocument knotDoc in knots)
                {
                    ProcessedKnot Knot = new ProcessedKnot(Model.Owner, knotDoc, false, true);
                    // Knots are grouped by IndexedRecipeCode, and the ProcessedIngredient of the
                    // first knot with a code becomes that group's entry; later knots with the same
                    // code are added to it. For knots A and B with code X and C with code Y, the
                    // result has two entries, with X holding A and B.
                    if (ProIngredients.ContainsKey(Knot.ProcessedIngredient.IndexedRecipeCode))
                        ProIngredients[Knot.ProcessedIngredient.IndexedRecipeCode].AddKnot(Knot);
                    else
                    {
                        ProIngredients.Add(Knot.ProcessedIngredient.IndexedRecipeCode, Knot.ProcessedIngredient);
                        ProIngredients[Knot.ProcessedIngredient.IndexedRecipeCode].AddKnot(Knot);
                    }
                    // Each knot is calculated and written back before any ingredient is
                    // calculated.
                    Knot.Calculate();
                    Knot.Update();
                }
                // This runs after the knot loop, so every ingredient is calculated over its full
                // set of knots, all of them already calculated.
                foreach(KeyValuePair<string,ProcessedIngredient> kv in ProIngredients)
                {
                    kv.Value.Calculate();
                    kv.Value.UpdateCalculationResults();
                }
                // Setting the flag takes this version out of the results of UnfinishedByBook.
                Model.Owner.Database.Update(LatestVer.ORID).Set("IsFullyProcessed", true).Run();
            }
            return new Dictionary<string, object> { { "ProcessedIngredients", ProIngredients.Values.ToList() }, { "Errors", Errors } };
        }

        public static void ExportMeetstaat(ProcessedModel Model, ExportTemplate Template, string ExportPath)
        {
            ModelVersion LatestVer = ModelVersion.Latest(Model);
            // The package is disposed at the end of the using block, after the file has been
            // written.
            using (var package = new OfficeOpenXml.ExcelPackage())
            {
                // These named styles are applied to cell ranges by name below: Headers marks the
                // two header rows and each starting recipe's row, and the other three mark recipes
                // by code.
                var headerStyle = package.Workbook.Styles.CreateNamedStyle("Headers");
                headerStyle.Style.Font.Color.SetColor(Color.White);
                headerStyle.Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                headerStyle.Style.Fill.BackgroundColor.SetColor(Color.Black);

                var uvxyz = package.Workbook.Styles.CreateNamedStyle("uvxyz");
                uvxyz.Style.Font.Color.SetColor(Color.White);
                uvxyz.Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                uvxyz.Style.Fill.BackgroundColor.SetColor(Color.FromArgb(68, 114, 196));

                var xyz = package.Workbook.Styles.CreateNamedStyle("xyz");
                xyz.Style.Font.Color.SetColor(Color.Black);
                xyz.Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                xyz.Style.Fill.BackgroundColor.SetColor(Color.FromArgb(169, 208, 142));

                var z = package.Workbook.Styles.CreateNamedStyle("z");
                z.Style.Font.Color.SetColor(Color.Black);
                z.Style.Font.Bold = true;

                // Lists the recipes linked from the template by HasRecipe.
                OSqlSelect q = new OSqlSelect()
                    .Select("EXPAND(in)")
                    .From("HasRecipe")
                    .Where("out")
                    .Equals(Template.ORID);
                // Keeps only roots, meaning recipes with no incoming Child edge, ordered by
                // Wildcard, and each one is added to the template below.
                List<ODocument> rootRecipes = Model.Owner.Database.Select()
                  .From(q)
                  .Where("in_Child")
                  .IsNull()
                  .OrderBy("Wildcard")
                  .ToList();
                // Without root recipes the workbook gets no sheet, yet the file is still created
                // below.
                if (rootRecipes.Count > 0)
                {
                    foreach(ODocument recipeDoc in rootRecipes)
                    {
                        Recipe r = new Recipe(Model.Owner, Template, null, recipeDoc, true);
                        Template.AddRecipe(r);
                    }
                    // Only the latest version's ingredients are exported, sorted by RecipeCode, so
                    // ingredients reach each recipe in code order.
                    List<ODocument> ingredients = Model.Owner.Database.Select()
                      .From("ProcessedIngredients")
                      .Where("Version")
                      .Equals(LatestVer.ORID)
                      .OrderBy("RecipeCode")
                      .ToList();
                    foreach (ODocument ingredientDoc in ingredients)
                    {
                        ProcessedIngredient ingredient = new ProcessedIngredient(Model.Owner, ingredientDoc, false, false);
                        String indexCode = ingredient.IndexedRecipeCode;
                        bool Found = false;
                        int iIndex = 0;
                        Recipe FoundRecipe = null;
                        // The scan stops at the first starting recipe that takes the ingredient.
                        while (!Found && iIndex < Template.StartingRecipes.Count)
                        {
                            String Wildcard = Template.StartingRecipes[iIndex].Wildcard;
                            // Drops the last character of the wildcard and matches the rest as a
                            // prefix. For a wildcard 21*, an ingredient 21.3 matches on 21 and is
                            // then looked up among that recipe's children by its full code. The
                            // comparison is ordinal, so case counts.
                            Wildcard = Wildcard.Substring(0, Wildcard.Length - 1);
                            if (ingredient.RecipeCode.StartsWith(Wildcard, StringComparison.Ordinal))
                            {
                                FoundRecipe = Template.StartingRecipes[iIndex].FindChild(ingredient.RecipeCode);
                                if (FoundRecipe != null)
                                {
                                    // The ingredient is filed under its indexed code; one that
                                    // finds no prefix match or no child is left out of the sheet.
                                    FoundRecipe.AddIngredient(ingredient, indexCode);
                                    Found = true;
                                }
                            }
                            iIndex++;
                        }
                    }
                    OfficeOpenXml.ExcelWorksheet worksheet;
                    // A new package has no worksheets, so the sheet is added here; EPPlus sheet
                    // and cell indexes start at 1.
                    if (package.Workbook.Worksheets.Count == 0)
                        worksheet = package.Workbook.Worksheets.Add("Meetstaat");
                    else
                        worksheet = package.Workbook.Worksheets[1];
                    worksheet.Name = "Meetstaat";
                    //Create first Line
                    int row = 1;
                    // Row 1 holds short column codes and row 2 their titles across columns 1 to
                    // 16, the range that endCol bounds for the header style.
                    worksheet.Cells[row, 1].Value = "R";
                    worksheet.Cells[row, 2].Value = "H";
                    worksheet.Cells[row, 3].Value = "C1";
                    worksheet.Cells[row, 4].Value = "N1";
                    worksheet.Cells[row, 6].Value = "N2";
                    worksheet.Cells[row, 7].Value = "T";
                    worksheet.Cells[row, 8].Value = "C";
                    worksheet.Cells[row, 9].Value = "U";
                    worksheet.Cells[row, 10].Value = "Q1";
                    worksheet.Cells[row, 11].Value = "N3";
                    worksheet.Cells[row, 12].Value = "O";
                    worksheet.Cells[row, 13].Value = "E1";
                    worksheet.Cells[row, 14].Value = "E2";
                    //Create Second Line
                    row += 1;
                    worksheet.Cells[row, 1].Value = "Volgnummer";
                    worksheet.Cells[row, 2].Value = "Niveau";
                    worksheet.Cells[row, 5].Value = "Logical Code";
                    worksheet.Cells[row, 6].Value = "Codenummer";
                    worksheet.Cells[row, 7].Value = "Omschrijving der werken ";
                    worksheet.Cells[row, 8].Value = "VH";
                    worksheet.Cells[row, 9].Value = "Eenheid";
                    worksheet.Cells[row, 10].Value = "Hoeveelheid";
                    worksheet.Cells[row, 11].Value = "volgens";
                    worksheet.Cells[row, 12].Value = "opmerking";
                    worksheet.Cells[row, 13].Value = "SB";
                    worksheet.Cells[row, 14].Value = "BIM";
                    worksheet.Cells[row, 15].Value = "Extra opmeting";
                    worksheet.Cells[row, 16].Value = "Berekening";
                    int endCol = 16;
                    worksheet.Cells[1, 1, row, endCol].StyleName = "Headers";
                    // Leaves row 3 empty, so recipes start on row 4.
                    row += 2;
                    //write out all the recipes
                    // Depth-first walk: first child, else next sibling, else climb to an ancestor
                    // with a sibling; ends when the climb reaches a root.
                    foreach (Recipe recipe in Template.StartingRecipes)
                    {
                        Recipe topRecipe = recipe;
                        bool Done = false;
                        while (!Done)
                        {
                            // The level column is written as 1 whatever the recipe's depth.
                            worksheet.Cells[row, 2].Value = "1";
                            worksheet.Cells[row, 6].Value = topRecipe.Code;
                            worksheet.Cells[row, 7].Value = topRecipe.Name;
                            // A starting recipe's row gets the Headers style, and the row counter
                            // moves on.
                            if(topRecipe == recipe)
                            {
                                worksheet.Cells[row, 1, row, endCol].StyleName = "Headers";
                                row++;
                            }
                            // The order matters: uvxyz contains xyz and z, and xyz contains z, so
                            // the longest code is tested first. Each match styles the current row
                            // and moves on one row.
                            if (topRecipe.Code.Contains("uvxyz"))
                            {
                                worksheet.Cells[row, 1, row, endCol].StyleName = "uvxyz";
                                row++;
                            }
                            else if (topRecipe.Code.Contains("xyz"))
                            {
                                worksheet.Cells[row, 1, row, endCol].StyleName = "xyz";
                                row++;
                            }
                            else if(topRecipe.Code.Contains("z"))
                            {
                                worksheet.Cells[row, 1, row, endCol].StyleName = "z";
                                row++;
                            }

                            if(topRecipe.HasIngredients)
                            {
                                // Writes one row per aggregated group of each ingredient, with the
                                // group value as a decimal quantity in column 10, so an ingredient
                                // with three groups takes three rows.
                                foreach(KeyValuePair<String, List<ProcessedIngredient>> kv in topRecipe.Ingredients)
                                {
                                    foreach(ProcessedIngredient pi in kv.Value)
                                    {
                                        foreach(AggregatedGroup aggGroup in pi.Groups)
                                        {
                                            worksheet.Cells[row, 3].Value = "+";
                                            worksheet.Cells[row, 6].Value = pi.RecipeCode;
                                            worksheet.Cells[row, 7].Value = pi.Name;
                                            worksheet.Cells[row, 8].Value = "VH";
                                            worksheet.Cells[row, 9].Value = pi.Units;
                                            worksheet.Cells[row, 12].Value = pi.Remarks;
                                            worksheet.Cells[row, 10].Value = Convert.ToDecimal(aggGroup.Value);
                                            row++;
                                        }
                                    }
                                }
                                // One empty row follows each recipe, whether or not it had
                                // ingredients.
                                row++;
                            }
                            else
                                row++;
                            if(topRecipe.HasChildren)
                            {
                                topRecipe = topRecipe.FirstChild;
                            }
                            else if(topRecipe.HasSiblings)
                            {
                                topRecipe = topRecipe.NextSibling;
                            }
                            else
                            {
                                // Climbs until an ancestor has a next sibling, which becomes the
                                // next recipe to write.
                                Recipe toSibling = null;
                                while (topRecipe.Parent != null && toSibling == null)
                                {
                                    topRecipe = topRecipe.Parent;
                                    if (topRecipe.HasSiblings)
                                    {
                                        topRecipe = topRecipe.NextSibling;
                                        toSibling = topRecipe;
                                    }
                                }
                                if (topRecipe.Parent == null)
                                    topRecipe = null;
                            }
                            if (topRecipe == null)
                                Done = true;
                        }
                    }
                    // Sizes the columns to the written range before the quantity column gets its
                    // format.
                    worksheet.Cells[worksheet.Dimension.Address].AutoFitColumns();
                    // Shows the quantity column with two decimals, so 3.14159 displays as 3.14
                    // while the stored value is unchanged.
                    worksheet.Cells[1, 10, row, 10].Style.Numberformat.Format = "0.00";
                }
                // File.Create replaces any existing Meetstaat.xlsx in the folder, and the stream
                // is closed after saving.
                var xlFile = File.Create(ExportPath + Path.DirectorySeparatorChar + "Meetstaat.xlsx");
                package.SaveAs(xlFile);
                xlFile.Close();
            }
        }

    }
}
