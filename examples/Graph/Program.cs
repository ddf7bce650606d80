// Plays Dynamo's part, which is not rebuilt here: calls BIMBook's nodes in the order a user's graph
// would, on a small cookbook and a small model, and prints each node's outputs.
// Usage: dotnet run --project examples/Graph -- <output folder>
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BIMBook;
using Orient.Client;

// Any argument count other than one prints the usage and exits with code 1 before the database is
// touched.
if (args.Length != 1)
{
    Console.Error.WriteLine("usage: dotnet run --project examples/Graph -- <output folder>");
    return 1;
}
// The folder is made absolute so that the paths printed after each export are full paths.
// CreateDirectory does nothing when the folder already exists.
string folder = Path.GetFullPath(args[0]);
Directory.CreateDirectory(folder);

// The database administrator's part: what no node creates.
var db = new ODatabase("localhost", 2424, "BIMBook", ODatabaseType.Graph, "root", "");
db.Empty();
// Store takes alternating field names and values, so fields must hold an even count. For example,
// ("Name", "Sum", "Formula", "sum()") sets two fields.
ODocument Store(string className, params object[] fields)
{
    var create = db.Create.Vertex(className);
    for (int i = 0; i < fields.Length; i += 2) create.Set((string)fields[i], fields[i + 1]);
    return create.Run();
}
// The book vertex is kept because its ORID is the start of the DefaultRecipeParameter edge made
// after the parameters exist.
ODocument bookVertex = Store("BIMCookBooks", "Name", "Example Cookbook", "Description", "walls of a small house");
Store("ExportTemplates", "Name", "Meetstaat", "Description", "bill of quantities");
Store("AggregateFunctions", "Name", "Sum", "Description", "adds the groups up", "Formula", "sum()");
// This vertex is kept for its OnParameter edge. PerThickness sets AggregateAuto, while PerCode
// below sets AggregateOnEstimateCode instead.
ODocument perThickness = Store("AggregateDefinitions", "Name", "PerThickness", "Description", "one quantity per wall thickness",
    "AggregateAuto", true, "AggregateOnEstimateCode", false, "MatchingValue", null);
Store("AggregateDefinitions", "Name", "PerCode", "Description", "one quantity per estimate code",
    "AggregateAuto", false, "AggregateOnEstimateCode", true, "MatchingValue", null);

// The graph: each line calls one node, as a graph hands it its inputs.
Book book = Show("Book.ByName", Book.ByName("Example Cookbook", "localhost", 2424, "root", ""));
// The "Param Name dB" values (Length, Width, Height) are the names the calculations map their
// formula letters to. The "Param Name in Revit" values (Lengte, Dikte, Hoogte, Assembly Code) are
// the keys the model values and the matching lookups use.
foreach (string json in new[] {
    "{\"Param ORID\":\"NEW\",\"Param Name dB\":\"Length\",\"Param Description\":\"wall length\",\"Param Units\":\"m\",\"ORID\":\"NEW\",\"Param Shared Guid\":\"3f1c0a52-0001\",\"Param Name in Revit\":\"Lengte\",\"Delete\":false}",
    "{\"Param ORID\":\"NEW\",\"Param Name dB\":\"Width\",\"Param Description\":\"wall thickness\",\"Param Units\":\"m\",\"ORID\":\"NEW\",\"Param Shared Guid\":\"3f1c0a52-0002\",\"Param Name in Revit\":\"Dikte\",\"Delete\":false}",
    "{\"Param ORID\":\"NEW\",\"Param Name dB\":\"Height\",\"Param Description\":\"wall height\",\"Param Units\":\"m\",\"ORID\":\"NEW\",\"Param Shared Guid\":\"3f1c0a52-0003\",\"Param Name in Revit\":\"Hoogte\",\"Delete\":false}",
    "{\"Param ORID\":\"NEW\",\"Param Name dB\":\"Type Code\",\"Param Description\":\"estimate type\",\"Param Units\":\"-\",\"ORID\":\"NEW\",\"Param Shared Guid\":\"3f1c0a52-0004\",\"Param Name in Revit\":\"Assembly Code\",\"Delete\":false}" })
    Show("RevitParameter.ByJSONForRevit", RevitParameter.ByJSONForRevit(book, json));

// The administrator links the book's default recipe parameter and the aggregate definition's parameter.
ORID ParameterORID(string name) => db.Select().From("Parameters").Where("Name").Equals(name).ToList()[0].ORID;
// The edges need the parameters stored above, because ParameterORID takes the first row of its
// query and a missing name leaves no row to take.
db.Create.Edge("DefaultRecipeParameter").From(bookVertex.ORID).To(ParameterORID("Type Code")).Run();
db.Create.Edge("OnParameter").From(perThickness.ORID).To(ParameterORID("Width")).Run();
// The book is fetched again after the edges are made, and the nodes below are handed this newer
// object.
book = Show("Book.ByName", Book.ByName("Example Cookbook", "localhost", 2424, "root", ""));

Show("DesignPhase.ByJSON", DesignPhase.ByJSON(book, "{\"ORID\":\"NEW\",\"Name\":\"Design\",\"Description\":\"design phase\"}"));
Show("Discipline.ByJSON", Discipline.ByJSON(book, "{\"ORID\":\"NEW\",\"Name\":\"Structure\",\"Description\":\"structural works\"}"));
Show("ProjectOption.ByJSON", ProjectOption.ByJSON(book, "{\"ORID\":\"NEW\",\"Name\":\"Base\",\"Description\":\"base option\"}"));
// L, B and H map to Length, Width and Height, so wall-1 (4 × 0.25 × 3) gives 3 m3.
Show("Calculation.ByJSON", Calculation.ByJSON(book, "{\"ORID\":\"NEW\",\"Name\":\"Volume\",\"Description\":\"wall volume\",\"Formula\":\"L*B*H\",\"Parameters\":\"L,B,H\",\"Units\":\"m3\",\"Constants\":[]," +
    "\"CalculationParameters\":[{\"ParamInFormula\":\"L\",\"AssociatedParam\":\"Length\"},{\"ParamInFormula\":\"B\",\"AssociatedParam\":\"Width\"},{\"ParamInFormula\":\"H\",\"AssociatedParam\":\"Height\"}]}"));
// F is not a model parameter; it comes from Constants with value 2, so wall-1 gives 4 × 3 × 2 = 24
// m2.
Show("Calculation.ByJSON", Calculation.ByJSON(book, "{\"ORID\":\"NEW\",\"Name\":\"Formwork\",\"Description\":\"both faces of the wall\",\"Formula\":\"L*H*F\",\"Parameters\":\"L,H\",\"Units\":\"m2\"," +
    "\"Constants\":[{\"ParamInFormula\":\"F\",\"Value\":2}],\"CalculationParameters\":[{\"ParamInFormula\":\"L\",\"AssociatedParam\":\"Length\"},{\"ParamInFormula\":\"H\",\"AssociatedParam\":\"Height\"}]}"));
// The knots below name this ingredient "P.21.11.1", which joins its Prefix, RecipeCode and Index.
Show("Ingredient.ByJSON", Ingredient.ByJSON(book, "{\"ORID\":\"NEW\",\"Name\":\"Concrete walls\",\"Description\":\"in situ concrete\",\"Prefix\":\"P\",\"RecipeCode\":\"21.11\",\"Index\":\"1\",\"Remarks\":\"C30/37\",\"AggregateFunction\":\"Sum\",\"AggregateDefinition\":\"PerThickness\",\"IsAction\":false}"));
Show("Ingredient.ByJSON", Ingredient.ByJSON(book, "{\"ORID\":\"NEW\",\"Name\":\"Wall formwork\",\"Description\":\"smooth formwork\",\"Prefix\":\"P\",\"RecipeCode\":\"21.12\",\"Index\":\"1\",\"Remarks\":\"both faces\",\"AggregateFunction\":\"Sum\",\"AggregateDefinition\":\"PerCode\",\"IsAction\":false}"));
// Both BI knots match Type Code = W-CONC, so a W-CONC wall picks up both ingredients; "-" is given
// where no phase, discipline or option applies.
Show("BIKnot.ByJSON", BIKnot.ByJSON(book, "{\"ORID\":\"NEW\",\"Book\":\"Example Cookbook\",\"Ingredient\":\"P.21.11.1\",\"MatchingParameter\":\"Type Code\",\"MatchingValue\":\"W-CONC\",\"DesignPhase\":\"-\",\"Discipline\":\"-\",\"ModelOption\":\"-\"}"));
Show("BIKnot.ByJSON", BIKnot.ByJSON(book, "{\"ORID\":\"NEW\",\"Book\":\"Example Cookbook\",\"Ingredient\":\"P.21.12.1\",\"MatchingParameter\":\"Type Code\",\"MatchingValue\":\"W-CONC\",\"DesignPhase\":\"-\",\"Discipline\":\"-\",\"ModelOption\":\"-\"}"));
// The volume link names the Design phase and the Structure discipline, while the formwork link
// leaves the discipline as "-".
Show("ICKnot.ByJSON", ICKnot.ByJSON(book, "{\"ORID\":\"NEW\",\"Ingredient\":\"P.21.11.1\",\"Calculation\":\"Volume\",\"DesignPhase\":\"Design\",\"Discipline\":\"Structure\",\"ModelOption\":\"-\"}"));
Show("ICKnot.ByJSON", ICKnot.ByJSON(book, "{\"ORID\":\"NEW\",\"Ingredient\":\"P.21.12.1\",\"Calculation\":\"Formwork\",\"DesignPhase\":\"Design\",\"Discipline\":\"-\",\"ModelOption\":\"-\"}"));
// RecipeLink names the parent recipe's Code, which builds the tree 2 → 21 → 21.11 and 21.12. Only
// the root recipe names the Meetstaat template.
Show("Recipe.ByJSON", Recipe.ByJSON(book, "{\"ORID\":\"NEW\",\"RecipeLink\":\"-\",\"Template\":\"Meetstaat\",\"Name\":\"Structural works\",\"Code\":\"2\",\"Wildcard\":\"2*\",\"Aggregate\":true,\"ShowDetail\":false,\"Show\":true}"));
Show("Recipe.ByJSON", Recipe.ByJSON(book, "{\"ORID\":\"NEW\",\"RecipeLink\":\"2\",\"Template\":\"-\",\"Name\":\"Concrete works\",\"Code\":\"21\",\"Wildcard\":\"21*\",\"Aggregate\":true,\"ShowDetail\":false,\"Show\":true}"));
Show("Recipe.ByJSON", Recipe.ByJSON(book, "{\"ORID\":\"NEW\",\"RecipeLink\":\"21\",\"Template\":\"-\",\"Name\":\"Concrete walls\",\"Code\":\"21.11\",\"Wildcard\":\"21.11*\",\"Aggregate\":true,\"ShowDetail\":false,\"Show\":true}"));
Show("Recipe.ByJSON", Recipe.ByJSON(book, "{\"ORID\":\"NEW\",\"RecipeLink\":\"21\",\"Template\":\"-\",\"Name\":\"Formwork\",\"Code\":\"21.12\",\"Wildcard\":\"21.12*\",\"Aggregate\":true,\"ShowDetail\":false,\"Show\":true}"));
// The result is indexed by Revit name, and the chosen parameter's NameInRevit is the one used to
// find knots for each wall.
var matching = Show("RevitParameter.MachingParametersByBook", RevitParameter.MachingParametersByBook(book))["Assembly Code"];
// The result is indexed by matching parameter and value, then by the Revit parameter names used as
// keys in the wall values.
var parameters = Show("RevitParameter.ByBook", RevitParameter.ByBook(book))["Assembly Code"]["W-CONC"];
Show("RevitParameter.AggregateParamtersByBook", RevitParameter.AggregateParamtersByBook(book, null, null));
Show("Ingredient.ByBook", Ingredient.ByBook(book));

// A model: three walls of type W-CONC (length, thickness, height in m).
var walls = new[] { ("wall-1", "4", "0.25", "3"), ("wall-2", "2", "0.25", "3"), ("wall-3", "6", "0.5", "3") };
// The first design phase and discipline in the database are given to the model, and the node
// returns a dictionary whose "ProcessedModel" entry is read next.
var byRevitModel = Show("ProcessedModel.ByRevitModel", ProcessedModel.ByRevitModel(book, "a3c9e8f0-5b7d-4c61-9e2a-0d4f6b8c1e27", "bim360://example/house",
    "House.rvt", "RVT", Guid.NewGuid().ToString(), DateTime.Now, DesignPhase.ByDatabase(book)[0], Discipline.ByDatabase(book)[0], null));
var model = (ProcessedModel)byRevitModel["ProcessedModel"];
var version = Show("ModelVersion.Latest", ModelVersion.Latest(model));
// Printing this before and after PostProcess shows how the list of unfinished models changes.
Show("ProcessedModel.UnfinishedByBook", ProcessedModel.UnfinishedByBook(book));
foreach (var (id, length, thickness, height) in walls)
{
    var knots = new List<ProcessedKnot>();
    foreach (BIKnot knot in Show("BIKnot.ByMatchingParamAndValue", BIKnot.ByMatchingParamAndValue(version, matching.NameInRevit, "W-CONC")))
    {
        ProcessedKnot processedKnot = Show("ProcessedKnot.ByVersionAndBIKnot", ProcessedKnot.ByVersionAndBIKnot(version, knot));
        // A null processed knot is skipped, so it gets no ingredient and does not reach the
        // object.
        if (processedKnot == null) continue;
        // ByVersionAndIngredient reuses the stored ingredient for the same version and key, so the
        // second and third walls add to the first wall's records rather than making new ones.
        processedKnot.Store(version, Show("ProcessedIngredient.ByVersionAndIngredient", ProcessedIngredient.ByVersionAndIngredient(version, knot.Ingredient)));
        knots.Add(processedKnot);
    }
    ProcessedObject element = Show("ProcessedObject.ByProcessedKnot", ProcessedObject.ByProcessedKnot(knots, id));
    var values = new Dictionary<string, string> { { "Lengte", length }, { "Dikte", thickness }, { "Hoogte", height } };
    // Each key must exist in the parameters found above, or the indexer has no entry to return.
    foreach (var value in values) Show("ProcessedParameter.ByRevitParam", ProcessedParameter.ByRevitParam(element, parameters[value.Key], value.Value, "m"));
    Show("ProcessedParameter.ByProcessedObject", ProcessedParameter.ByProcessedObject(element));
}
Show("ProcessedModel.PostProcess", ProcessedModel.PostProcess(model));
Show("ProcessedModel.UnfinishedByBook", ProcessedModel.UnfinishedByBook(book));
// This is read straight from the database after PostProcess, so it shows the stored values rather
// than a node's output.
foreach (ODocument stored in db.Select().From("ProcessedIngredients").ToList())
    Console.WriteLine($"  quantity {stored["RecipeCode"]} {stored["Name"]}: {stored["Value"]} {stored["Units"]}");

// The printed path is built here from the folder and is not returned by the export.
ProcessedModel.ExportMeetstaat(model, Show("ExportTemplate.ByName", ExportTemplate.ByName(book, "Meetstaat")), folder);
Console.WriteLine("ProcessedModel.ExportMeetstaat: wrote " + Path.Combine(folder, "Meetstaat.xlsx"));
// The workbook is named after the book, for example "Example Cookbook.xlsx".
Book.ExportTemplateToExcel(book, folder);
Console.WriteLine("Book.ExportTemplateToExcel: wrote " + Path.Combine(folder, book.Name + ".xlsx"));
return 0;

// Show returns its input unchanged, so a node call can be printed and still indexed or assigned in
// the same expression.
static T Show<T>(string node, T output)
{
    Console.WriteLine(node + ": " + Describe(output));
    return output;
}

// The switch takes the first case that matches, so string and IDictionary come before IEnumerable,
// which both of them also satisfy, and the named item types come before baseItem.
static string Describe(object value)
{
    switch (value)
    {
        case null: return "null";
        case string text: return text;
        // Values are described recursively, so nested dictionaries, such as the matching
        // parameters by value, print as nested braces.
        case IDictionary map: return "{ " + string.Join(", ", map.Keys.Cast<object>().Select(k => k + ": " + Describe(map[k]))) + " }";
        case IEnumerable list: return "[" + string.Join(", ", list.Cast<object>().Select(Describe)) + "]";
        case RevitParameter parameter: return $"RevitParameter({parameter.NameInDb} / {parameter.NameInRevit})";
        case Ingredient ingredient: return $"Ingredient({ingredient.FullCode} {ingredient.Name})";
        case ProcessedModel processed: return $"ProcessedModel({processed.CadFile} {processed.FileGuid})";
        case baseItem item: return $"{item.GetType().Name}({item.Name})";
        case BIKnot knot: return $"BIKnot({knot.MatchingValue} -> {knot.Ingredient?.FullCode})";
        case ModelVersion version: return $"ModelVersion({version.Major}.{version.Minor} {version.DesignPhase?.Name} {version.Discipline?.Name})";
        case ProcessedObject element: return $"ProcessedObject({element.ObjectId})";
        case ProcessedParameter parameter: return $"ProcessedParameter({parameter.Value})";
        case ExportTemplate template: return $"ExportTemplate({template.ORID})";
        // Any other type prints only its type name.
        default: return value.GetType().Name;
    }
}
