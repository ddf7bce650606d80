/*
 * Opens a cookbook stored as a vertex in an OrientDB graph database and exports its contents to an
 * Excel workbook. ByName opens the connection and hands it to the internal constructor, which
 * finds the book vertex by name and, when one is linked, its default recipe parameter. If the
 * vertex was not found, ByName disposes the connection and throws. ExportTemplateToExcel then
 * queries record classes directly or by traversing from the book vertex. It writes eight
 * worksheets, each with a styled header row and a Studio hyperlink per record id, and saves the
 * package as an .xlsx file named after the book.
 */
using System;
using System.Collections.Generic;
using Orient.Client;
using Newtonsoft.Json;
using OfficeOpenXml;
using System.IO;
using OfficeOpenXml.Style.XmlAccess;
using System.Drawing;
using System.Drawing.Imaging;
using OfficeOpenXml.Style;
using System.Linq;

namespace BIMBook
{
	/// <summary>
	/// Wraps one cookbook vertex; the database connection passed to the constructor stays with the
	/// book for all later queries, including the export.
	/// </summary>
	public class Book : baseItem
	{
		/// <summary>
		/// Stays null unless the book has a DefaultRecipeParameter edge whose target parameter
		/// itself has at least one UsesModelParameter link.
		/// </summary>
		private RevitParameter _recipeParameter;
		/// <summary>
		/// Used only to build the Studio hyperlinks in the export, which always target HTTP port
		/// 2480 rather than the port given here.
		/// </summary>
		private string _host;
		private int _port;

		public RevitParameter DefaultRecipeParameter
		{
			get
			{
				return _recipeParameter;
			}
		}

		/// <summary>
		/// Construction never throws for a missing book: any failure in the lookup leaves _vertex
		/// null, and ByName turns that into an exception.
		/// </summary>
		internal Book(ODatabase Owner, string BookName, string Host, int Port) : base(Owner)
		{
			_host = Host;
			_port = Port;
			// check if the requested cookbook exists
			try
			{
				// If no book has this name, indexing books[0] throws and the outer catch sets
				// _vertex to null; with duplicate names the first returned record wins.
				var books = Owner.Select().From("BIMCookBooks").Where("Name").Equals(BookName).ToList();
				_vertex = books[0];
				try
				{
					// Selects the vertices this book points to through DefaultRecipeParameter
					// edges, that is the in side of edges whose out side is the book.
					var parameters = Owner.Select("EXPAND(in)").From("DefaultRecipeParameter").Where("out").Equals(ORID).ToList();
					if (parameters.Count > 0)
					{
						// Requires the default parameter to reach at least one model parameter
						// through UsesModelParameter before building the RevitParameter; otherwise
						// _recipeParameter stays null.
						var sharedGuids = Owner.Select("EXPAND(in)").From("UsesModelParameter").Where("out").Equals(parameters[0].ORID).ToList();
						if (sharedGuids.Count > 0)
							_recipeParameter = RevitParameter.ByParameterDoc(this, parameters[0]);
					}
				}
				catch (Exception) { }
			}
			catch (Exception)
			{
				// Marks the book as not found; the inner catch above only drops the recipe
				// parameter, so a failure there still leaves a usable book.
				_vertex = null;
			}
		}

		/// <summary>
		/// Opens a Graph database named by DatabaseConsts.dBName on the given server, with the
		/// given credentials. On success the returned book owns the connection; on failure the
		/// connection is disposed here before throwing InvalidOperationException.
		/// </summary>
		public static Book ByName(string BookName, string Host, int Port, string User, string Passwd)
		{
			var db = new ODatabase(Host, Port, DatabaseConsts.dBName, ODatabaseType.Graph, User, Passwd);
			var book = new Book(db, BookName, Host, Port);
			// Covers the case where the constructor swallowed a lookup failure, so callers never
			// receive a book without a vertex.
			if (book._vertex == null || book.ORID == null)
			{
				db.Dispose();
				throw new System.InvalidOperationException("No connection with database!");
			}
			return book;
		}

		/// <summary>
		/// Opens the book named by DatabaseConsts.SELLEVELBase through ByName, using fixed
		/// connection settings.
		/// </summary>
		public static Book BySELLEVEL()
		{
			return ByName(DatabaseConsts.SELLEVELBase, "cookbook-server.example", 2424, "bookuser", "<password>");
		}

		/// <summary>
		/// Writes one .xlsx file into ExportPath. A null Book writes nothing and raises no error.
		/// Most sheets add a Delete column preset to false beside each record.
		/// </summary>
		public static void ExportTemplateToExcel(Book Book, string ExportPath)
		{
			if (Book != null)
			{
				// The package is disposed when the using block ends, after it has been saved to
				// the file below.
				using (ExcelPackage package = new ExcelPackage())
				{
					// Each record link is this prefix plus the record id without its leading '#',
					// e.g. "#12:3" becomes ".../browse/edit/12:3".
					string url = "http://" + Book._host + ":2480/studio/index.html#/database/" + Book.Name + "/browse/edit/";
					string traversal;
					#region create cell styles for excel
					// Defines the named styles that header rows refer to by name through
					// StyleName; a style must exist before a range can use it.
					ExcelNamedStyleXml table_headers = package.Workbook.Styles.CreateNamedStyle("Headers");
					table_headers.Style.Font.Color.SetColor(Color.White);
					table_headers.Style.Fill.PatternType = ExcelFillStyle.Solid;
					table_headers.Style.Fill.BackgroundColor.SetColor(Color.Black);

					table_headers = package.Workbook.Styles.CreateNamedStyle("Recipes");
					table_headers.Style.Font.Color.SetColor(Color.Black);
					table_headers.Style.Fill.PatternType = ExcelFillStyle.Solid;
					table_headers.Style.Fill.BackgroundColor.SetColor(Color.FromArgb(217, 225, 242));
					#endregion

					#region sheet for Parameter Table
					// A new package has no worksheets, so each of the checks below sees
					// sheetCounter equal to the sheet count and adds a new sheet; incrementing
					// after each one keeps the two in step.
					int sheetCounter = 0;
					ExcelWorksheet workSheet;
					if (sheetCounter == package.Workbook.Worksheets.Count)
						workSheet = package.Workbook.Worksheets.Add("Parameters");
					else
						workSheet = package.Workbook.Worksheets[sheetCounter];
					sheetCounter++;
					workSheet.Name = "Parameters";

					// Traverses from every Parameters record along outgoing UsesModelParameter
					// edges, so the list holds both Parameters and the RevitParameters records
					// they link to.
					List<ODocument> result = Book.Database.Query(new OTraverse().Out("UsesModelParameter").From("Parameters").ToString());
					int row = 1;
					workSheet.Cells[row, 1].Value = "Param ORID";
					workSheet.Cells[row, 2].Value = "Param Name dB";
					workSheet.Cells[row, 3].Value = "Param Description";
					workSheet.Cells[row, 4].Value = "Param Units";
					workSheet.Cells[row, 5].Value = "ORID";
					workSheet.Cells[row, 6].Value = "Param Name in Revit";
					workSheet.Cells[row, 7].Value = "Param Shared Guid";
					workSheet.Cells[row, 8].Value = "Delete";
					int maxCol = 8;
					// Writing the header row first also guarantees Dimension is non-null for
					// AutoFitColumns even when the query returns no records.
					workSheet.Cells[row, 1, row, maxCol].StyleName = "Headers";

					// A Parameters record opens a new row, and a RevitParameters record fills
					// columns 5 to 7 of the current row. This relies on the traversal returning
					// each parameter before its linked Revit parameters. A second linked Revit
					// parameter overwrites the first.
					foreach (ODocument param in result)
					{
						// Record ids have the form "#cluster:position"; removing the first
						// character gives the form the Studio URL expects.
						string orid = param.ORID.RID.Remove(0, 1);
						if (param.OClassName == "Parameters")
						{
							row++;
							workSheet.Cells[row, 1].Hyperlink = new ExcelHyperLink(url + orid) { Display = param.ORID.RID };

							// Fields is indexed directly, so a record without a Name, Description
							// or Units field fails the whole export.
							workSheet.Cells[row, 2].Value = param.Fields["Name"].ToString();
							workSheet.Cells[row, 3].Value = param.Fields["Description"].ToString();
							workSheet.Cells[row, 4].Value = param.Fields["Units"].ToString();
						}
						else if (param.OClassName == "RevitParameters")
						{
							workSheet.Cells[row, 5].Hyperlink = new ExcelHyperLink(url + orid) { Display = param.ORID.RID };
							workSheet.Cells[row, 5].Value = param.ORID;

							workSheet.Cells[row, 6].Value = param.Fields["Name"].ToString();
							workSheet.Cells[row, 7].Value = param.Fields["SharedGuid"].ToString();
						}
						workSheet.Cells[row, 8].Value = false;
					}
					workSheet.Cells[workSheet.Dimension.Address].AutoFitColumns();
					#endregion

					#region sheet for Calculations Table
					if (sheetCounter == package.Workbook.Worksheets.Count)
						workSheet = package.Workbook.Worksheets.Add("Calculations");
					else
						workSheet = package.Workbook.Worksheets[sheetCounter];
					sheetCounter++;
					workSheet.Name = "Calculations";

					result = Book.Database.Select().From("Calculations").ToList();
					row = 1;
					workSheet.Cells[row, 1].Value = "ORID";
					workSheet.Cells[row, 2].Value = "Name";
					workSheet.Cells[row, 3].Value = "Description";
					workSheet.Cells[row, 4].Value = "Units";
					workSheet.Cells[row, 5].Value = "Formula";
					workSheet.Cells[row, 6].Value = "Parameters";
					workSheet.Cells[row, 7].Value = "Constants";
					workSheet.Cells[row, 8].Value = "CalculationParameters";
					workSheet.Cells[row, 9].Value = "Delete";
					maxCol = 9;
					workSheet.Cells[row, 1, row, maxCol].StyleName = "Headers";

					// The loop below reassigns result, but the foreach keeps enumerating the
					// Calculations list it started with, so rows are not affected.
					foreach (ODocument calculation in result)
					{
						row++;
						JSONCalculationParameterListDef ListParam = new JSONCalculationParameterListDef();
						string orid = calculation.ORID.RID.Remove(0, 1);
						workSheet.Cells[row, 1].Hyperlink = new ExcelHyperLink(url + orid) { Display = calculation.ORID.RID };

						workSheet.Cells[row, 2].Value = calculation.Fields["Name"].ToString();
						workSheet.Cells[row, 3].Value = calculation.Fields["Description"].ToString();
						workSheet.Cells[row, 4].Value = calculation.Fields["Units"].ToString();
						workSheet.Cells[row, 5].Value = calculation.Fields["Formula"].ToString();
						workSheet.Cells[row, 6].Value = calculation.Fields["Parameters"].ToString();
						workSheet.Cells[row, 7].Value = calculation.Fields["Constants"].ToString();

						workSheet.Cells[row, 9].Value = false;

						//Access "Calculationsparameter" vertex from calculation object
						int q = 0;
						ODocument calcParam = null;
						ODocument param = null;
						// Collects only the outgoing UsesParameter edge records of this
						// calculation; each edge carries per-use data that is paired with its
						// target parameter.
						traversal = new OTraverse(calculation.ORID).OutE("UsesParameter").WhereClass("UsesParameter").ToString();
						var edges = Book.Database.Query(traversal);
						while (q < edges.Count)
						{
							calcParam = edges[q];
							// Follows one edge to its Parameters vertex. Only the first match is
							// paired with the edge, and edges with no target are skipped.
							traversal = new OTraverse(calcParam.ORID).Out("UsesParameter").WhereClass("Parameters").ToString();
							result = Book.Database.Query(traversal);
							if (result.Count > 0)
							{
								param = result[0];
								ListParam.CalculationParameters.Add(new JSONCalculationParameterDef(param, calcParam));
								param = null;
								calcParam = null;
							}
							q++;
						}

						var temp = JsonConvert.SerializeObject(ListParam);

						// Strips the wrapper object so only the array remains: the prefix is
						// removed, and the length argument also drops the closing brace. For
						// example, {"CalculationParameters":[x]} becomes [x].
						var CalcParamListName = "{\"CalculationParameters\":";
						if (temp.Contains(CalcParamListName))
						{
							temp = temp.Substring(CalcParamListName.Length, temp.Length - CalcParamListName.Length - 1);
						}

						workSheet.Cells[row, 8].Value = temp;
						workSheet.Cells[row, 8].Value = JsonConvert.SerializeObject(ListParam);
					}
					workSheet.Cells[workSheet.Dimension.Address].AutoFitColumns();
					#endregion

					#region sheet for AggregateDefinitions Table
					if (sheetCounter == package.Workbook.Worksheets.Count)
						workSheet = package.Workbook.Worksheets.Add("AggregateDefinitions");
					else
						workSheet = package.Workbook.Worksheets[sheetCounter];
					sheetCounter++;
					workSheet.Name = "AggregateDefinitions";

					result = Book.Database.Select().From("AggregateDefinitions").ToList();
					row = 1;
					workSheet.Cells[row, 1].Value = "ORID";
					workSheet.Cells[row, 2].Value = "Name";
					workSheet.Cells[row, 3].Value = "Description";
					workSheet.Cells[row, 4].Value = "Parameter";
					workSheet.Cells[row, 5].Value = "Delete";
					maxCol = 5;
					workSheet.Cells[row, 1, row, maxCol].StyleName = "Headers";
					foreach (ODocument ad in result)
					{
						row++;
						string orid = ad.ORID.RID.Remove(0, 1);
						workSheet.Cells[row, 1].Hyperlink = new ExcelHyperLink(url + orid) { Display = ad.ORID.RID };

						workSheet.Cells[row, 2].Value = ad.Fields["Name"].ToString();
						workSheet.Cells[row, 3].Value = ad.Fields["Description"].ToString();
						// Parameter may be absent or null on an aggregate definition; "-" marks
						// the empty case instead of throwing in ToString.
						if (ad.HasField("Parameter") && ad.Fields["Parameter"] != null)
							workSheet.Cells[row, 4].Value = ad.Fields["Parameter"].ToString();
						else
							workSheet.Cells[row, 4].Value = "-";
						workSheet.Cells[row, 5].Value = false;
					}
					workSheet.Cells[workSheet.Dimension.Address].AutoFitColumns();
					#endregion

					#region sheet for AggregateFunctions Table
					// Querying before choosing the sheet changes nothing; the sheet logic does not
					// depend on the result.
					result = Book.Database.Select().From("AggregateFunctions").ToList();

					if (sheetCounter == package.Workbook.Worksheets.Count)
						workSheet = package.Workbook.Worksheets.Add("AggregateFunctions");
					else
						workSheet = package.Workbook.Worksheets[sheetCounter];
					sheetCounter++;
					workSheet.Name = "AggregateFunctions";

					row = 1;
					workSheet.Cells[row, 1].Value = "ORID";
					workSheet.Cells[row, 2].Value = "Name";
					workSheet.Cells[row, 3].Value = "Description";
					workSheet.Cells[row, 4].Value = "Formula";
					workSheet.Cells[row, 5].Value = "Delete";
					maxCol = 5;
					workSheet.Cells[row, 1, row, maxCol].StyleName = "Headers";
					foreach (ODocument af in result)
					{
						row++;
						string orid = af.ORID.RID.Remove(0, 1);
						workSheet.Cells[row, 1].Hyperlink = new ExcelHyperLink(url + orid) { Display = af.ORID.RID };

						workSheet.Cells[row, 2].Value = af.Fields["Name"].ToString();
						workSheet.Cells[row, 3].Value = af.Fields["Description"].ToString();
						workSheet.Cells[row, 4].Value = af.Fields["Formula"].ToString();
						workSheet.Cells[row, 5].Value = false;
					}
					workSheet.Cells[workSheet.Dimension.Address].AutoFitColumns();
					#endregion

					#region sheet for Ingredients Table
					if (sheetCounter == package.Workbook.Worksheets.Count)
						workSheet = package.Workbook.Worksheets.Add("Ingredients");
					else
						workSheet = package.Workbook.Worksheets[sheetCounter];
					sheetCounter++;
					workSheet.Name = "Ingredients";

					// Follows Needs and NeedsWhat edges outward from the book and keeps only
					// Ingredients records, so only ingredients reachable from this book are
					// exported.
					traversal = new OTraverse(Book.ORID).Out("Needs", "NeedsWhat").WhereClass("Ingredients").ToString();
					result = Book.Database.Query(traversal);
					row = 1;
					workSheet.Cells[row, 1].Value = "ORID";
					workSheet.Cells[row, 2].Value = "Prefix";
					workSheet.Cells[row, 3].Value = "RecipeCode";
					workSheet.Cells[row, 4].Value = "Index";
					workSheet.Cells[row, 5].Value = "Name";
					workSheet.Cells[row, 6].Value = "Description";
					workSheet.Cells[row, 7].Value = "Remarks";
					workSheet.Cells[row, 8].Value = "IsAction";
					workSheet.Cells[row, 9].Value = "AggregateFunction";
					workSheet.Cells[row, 10].Value = "AggregateDefinition";
					workSheet.Cells[row, 11].Value = "Delete";
					workSheet.Cells[row, 12].Value = "TotalCode";
					maxCol = 13;
					workSheet.Cells[row, 1, row, maxCol].StyleName = "Headers";
					foreach (ODocument ingObj in result)
					{
						// Wraps the record so its linked aggregate function and definition can be
						// read by name below; either may be null and is shown as "-".
						Ingredient ing = new Ingredient(Book, ingObj, false);
						row++;
						string orid = ingObj.ORID.RID.Remove(0, 1);
						workSheet.Cells[row, 1].Hyperlink = new ExcelHyperLink(url + orid) { Display = ingObj.ORID.RID };

						workSheet.Cells[row, 2].Value = ingObj.Fields["RecipeCodePrefix"].ToString();
						workSheet.Cells[row, 3].Value = ingObj.Fields["RecipeCode"].ToString();
						workSheet.Cells[row, 4].Value = ingObj.Fields["RecipeCodeIndex"].ToString();
						workSheet.Cells[row, 5].Value = ingObj.Fields["Name"].ToString();
						workSheet.Cells[row, 6].Value = ingObj.Fields["Description"].ToString();
						if (ingObj.HasField("Remarks") && ingObj.Fields["Remarks"] != null)
							workSheet.Cells[row, 7].Value = ingObj.Fields["Remarks"].ToString();
						else
							workSheet.Cells[row, 7].Value = "-";
						// The direct cast requires IsAction to be stored as a boolean; a missing
						// or differently typed value throws.
						workSheet.Cells[row, 8].Value = ((bool)ingObj.Fields["IsAction"]);
						if (ing.AggregateFunction != null)
							workSheet.Cells[row, 9].Value = ing.AggregateFunction.Name;
						else
							workSheet.Cells[row, 9].Value = "-";

						if (ing.AggregateDefinition != null)
							workSheet.Cells[row, 10].Value = ing.AggregateDefinition.Name;
						else
							workSheet.Cells[row, 10].Value = "-";
						workSheet.Cells[row, 11].Value = false;
						// TotalCode is a live Excel formula joining prefix, code and index with
						// dots; with B2="A", C2="12" and D2="3" it shows "A.12.3". This matches
						// the ingredient text on the knot sheets.
						workSheet.Cells[row, 12].Formula = "CONCATENATE(" + workSheet.Cells[row, 2].Address + ",\".\"," + workSheet.Cells[row, 3].Address + ",\".\"," + workSheet.Cells[row, 4].Address + ")";
					}
					workSheet.Cells[workSheet.Dimension.Address].AutoFitColumns();
					#endregion

					#region sheet for ICKnots Table
					// Adds DefinedBy to the edges followed from the book, because ICKnots are
					// reached through it rather than directly.
					traversal = new OTraverse(Book.ORID).Out("Needs", "NeedsWhat", "DefinedBy").WhereClass("ICKnots").ToString();
					result = Book.Database.Query(traversal);

					if (sheetCounter == package.Workbook.Worksheets.Count)
						workSheet = package.Workbook.Worksheets.Add("ICKnots");
					else
						workSheet = package.Workbook.Worksheets[sheetCounter];
					sheetCounter++;
					workSheet.Name = "ICKnots";
					row = 1;
					workSheet.Cells[row, 1].Value = "ORID";
					workSheet.Cells[row, 2].Value = "Ingredient";
					workSheet.Cells[row, 3].Value = "Calculation";
					workSheet.Cells[row, 4].Value = "DesignPhase";
					workSheet.Cells[row, 5].Value = "Discipline";
					workSheet.Cells[row, 6].Value = "ModelOption";
					workSheet.Cells[row, 7].Value = "Delete";
					maxCol = 7;
					workSheet.Cells[row, 1, row, maxCol].StyleName = "Headers";
					foreach (ODocument icknotObj in result)
					{
						ICKnot icknot = new ICKnot(Book, icknotObj, null);
						row++;
						string orid = icknotObj.ORID.RID.Remove(0, 1);
						workSheet.Cells[row, 1].Hyperlink = new ExcelHyperLink(url + orid) { Display = icknotObj.ORID.RID };

						// Identifies the ingredient by the same dotted Prefix.RecipeCode.Index
						// text as the Ingredients TotalCode column.
						workSheet.Cells[row, 2].Value = icknot.Ingredient.Prefix + "." + icknot.Ingredient.RecipeCode + "." + icknot.Ingredient.Index;
						workSheet.Cells[row, 3].Value = icknot.Calculation.Name;

						// Builds a bracketed, comma-separated name list; two phases named P1 and
						// P2 give "[P1,P2]", while a null or empty collection gives "[]".
						string phases = "[";
						if(icknot.DesignPhases != null)
						{
							foreach (DesignPhase phase in icknot.DesignPhases.Values)
							{
								phases += phase.Name;
								// Skips the trailing comma by comparing each value with the last
								// one in the collection.
								if (phase != icknot.DesignPhases.Values.Last())
									phases += ",";
							}
						}
						phases += "]";
						workSheet.Cells[row, 4].Value = phases;

						string discs = "[";
						if (icknot.Disciplines != null)
						{
							foreach (Discipline disc in icknot.Disciplines.Values)
							{
								discs += disc.Name;
								if (disc != icknot.Disciplines.Values.Last())
									discs += ",";
							}
						}
						discs += "]";
						workSheet.Cells[row, 5].Value = discs;

						string opts = "[";
						if (icknot.ProjectOptions != null)
						{
							foreach (ProjectOption opt in icknot.ProjectOptions.Values)
							{
								opts += opt.Name;
								if (opt != icknot.ProjectOptions.Values.Last())
									opts += ",";
							}
						}
						opts += "]";
						workSheet.Cells[row, 6].Value = opts;
						workSheet.Cells[row, 7].Value = false;
					}
					workSheet.Cells[workSheet.Dimension.Address].AutoFitColumns();
					#endregion

					#region sheet for BIKnots Table

					// BIKnots hang directly off the book's Needs and NeedsWhat edges, so DefinedBy
					// is not followed here.
					traversal = new OTraverse(Book.ORID).Out("Needs", "NeedsWhat").WhereClass("BIKnots").ToString();
					result = Book.Database.Query(traversal);

					if (sheetCounter == package.Workbook.Worksheets.Count)
						workSheet = package.Workbook.Worksheets.Add("BIKnots");
					else
						workSheet = package.Workbook.Worksheets[sheetCounter];
					sheetCounter++;
					workSheet.Name = "BIKnots";
					row = 1;
					workSheet.Cells[row, 1].Value = "ORID";
					workSheet.Cells[row, 2].Value = "Book";
					workSheet.Cells[row, 3].Value = "Ingredient";
					workSheet.Cells[row, 4].Value = "MatchingParameter";
					workSheet.Cells[row, 5].Value = "MatchingValue";
					workSheet.Cells[row, 6].Value = "DesignPhase";
					workSheet.Cells[row, 7].Value = "Discipline";
					workSheet.Cells[row, 8].Value = "ModelOption";
					workSheet.Cells[row, 9].Value = "Delete";
					maxCol = 9;
					workSheet.Cells[row, 1, row, maxCol].StyleName = "Headers";
					foreach (ODocument biknotObj in result)
					{
						BIKnot biknot = new BIKnot(Book, biknotObj, false);
						row++;
						string orid = biknotObj.ORID.RID.Remove(0, 1);
						workSheet.Cells[row, 1].Hyperlink = new ExcelHyperLink(url + orid) { Display = biknotObj.ORID.RID };

						workSheet.Cells[row, 2].Value = Book.Name;
						workSheet.Cells[row, 3].Value = biknot.Ingredient.Prefix + "." + biknot.Ingredient.RecipeCode + "." + biknot.Ingredient.Index;
						// Shows the matching parameter by its database name.
						workSheet.Cells[row, 4].Value = biknot.MatchingParameter.NameInDb;
						workSheet.Cells[row, 5].Value = biknot.MatchingValue;

						string phases = "[";
						if (biknot.DesignPhases != null)
						{
							foreach (DesignPhase phase in biknot.DesignPhases.Values)
							{
								phases += phase.Name;
								if (phase != biknot.DesignPhases.Values.Last())
									phases += ",";
							}
						}
						phases += "]";
						workSheet.Cells[row, 6].Value = phases;

						string discs = "[";
						if (biknot.Disciplines != null)
						{
							foreach (Discipline disc in biknot.Disciplines.Values)
							{
								discs += disc.Name;
								if (disc != biknot.Disciplines.Values.Last())
									discs += ",";
							}
						}
						discs += "]";
						workSheet.Cells[row, 7].Value = discs;

						string opts = "[";
						if (biknot.ProjectOptions != null)
						{
							foreach (ProjectOption opt in biknot.ProjectOptions.Values)
							{
								opts += opt.Name;
								if (opt != biknot.ProjectOptions.Values.Last())
									opts += ",";
							}
						}
						opts += "]";
						workSheet.Cells[row, 8].Value = opts;
						workSheet.Cells[row, 9].Value = false;
					}
					workSheet.Cells[workSheet.Dimension.Address].AutoFitColumns();

					#endregion

					#region sheet for Recipes Table
					if (sheetCounter == package.Workbook.Worksheets.Count)
						workSheet = package.Workbook.Worksheets.Add("Recipes");
					else
						workSheet = package.Workbook.Worksheets[sheetCounter];
					sheetCounter++;
					workSheet.Name = "Recipes";

					result = Book.Database.Select().From("Recipes").ToList();
					row = 1;
					workSheet.Cells[row, 1].Value = "ORID";
					workSheet.Cells[row, 2].Value = "RecipeLink";
					workSheet.Cells[row, 3].Value = "Template";
					workSheet.Cells[row, 4].Value = "Name";
					workSheet.Cells[row, 5].Value = "Code";
					workSheet.Cells[row, 6].Value = "Wildcard";
					workSheet.Cells[row, 7].Value = "Aggregate";
					workSheet.Cells[row, 8].Value = "ShowDetail";
					workSheet.Cells[row, 9].Value = "Show";
					workSheet.Cells[row, 10].Value = "Delete";
					maxCol = 10;
					workSheet.Cells[row, 1, row, maxCol].StyleName = "Headers";

					foreach (ODocument recipe in result)
					{
						row++;

						string orid = recipe.ORID.RID.Remove(0, 1);
						workSheet.Cells[row, 1].Hyperlink = new ExcelHyperLink(url + orid) { Display = recipe.ORID.RID };

						workSheet.Cells[row, 4].Value = recipe.Fields["Name"].ToString();
						workSheet.Cells[row, 5].Value = recipe.Fields["Code"].ToString();
						workSheet.Cells[row, 6].Value = recipe.Fields["Wildcard"].ToString();

						// TRAVERSE includes the starting record at index 0, so linked[1] is the
						// first record reached through an incoming Child edge. A count above 1
						// means such a link exists; otherwise "-" is written.
						List<ODocument> linked = Book.Database.Query("TRAVERSE in(\"Child\") FROM " + recipe.ORID);
						if (linked.Count > 1)
						{
							workSheet.Cells[row, 2].Value = linked[1].Fields["Code"].ToString();
						}
						else
						{
							workSheet.Cells[row, 2].Value = "-";
						}

						// Same pattern through HasRecipe to find the template; when no template is
						// linked, column 3 is left blank rather than "-".
						linked = Book.Database.Query("TRAVERSE in(\"HasRecipe\") FROM " + recipe.ORID);
						if (linked.Count > 1)
						{
							workSheet.Cells[row, 3].Value = linked[1].Fields["Name"].ToString();
						}
					}
					workSheet.Cells[workSheet.Dimension.Address].AutoFitColumns();
					#endregion

					//Save file
					FileStream xlFile = File.Create(ExportPath + System.IO.Path.DirectorySeparatorChar + System.IO.Path.GetFileNameWithoutExtension(Book.Name) + ".xlsx");
					package.SaveAs(xlFile);
					// SaveAs has written to the file at ExportPath, a separator and the book name
					// without extension plus ".xlsx". For example, ExportPath "out" and name
					// "My.Book" give "out/My.xlsx" on Unix. Closing releases the file handle.
					xlFile.Close();
				}
			}
		}
	}
}
